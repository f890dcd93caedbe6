
/*
 * Carries the UStar-only header fields as raw byte arrays; in a default instance all five are
 * null.
 */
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
