using System.Runtime.InteropServices;
using SBAlgorithmIdentifier;
using SBASN1;
using SBConstants;
using SBConstantsSynced;
using SBCustomCertStorage;
using SBHashFunction;
using SBRDN;
using SBSymmetricCrypto;
using SBSymmetricCryptoConsts;
using SBUtils;
using SBX509;

namespace SBPKCS7Utils
{
[StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
public class Unit : __Global
{
}
}
