using SBConstants;
using SBUtils;
using SBStrUtils;
using SBTypes;
using SBStreams;

namespace SBTar
{
public struct TElUStarTarHeader
{
    internal byte[] Magic;
    internal byte[] UName;
    internal byte[] GName;
    internal byte[] DevMajor;
    internal byte[] DevMinor;
}
}
