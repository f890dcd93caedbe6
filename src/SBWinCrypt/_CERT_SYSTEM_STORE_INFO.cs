using SBUtils;
using SBConstants;
using SBX509;
using SBCustomCertStorage;
using SBDigestInfo;
using SBPublicKeyCrypto;
using SBRSAPrivateKeyStructure;
using SBDSAPrivateKeyStructure;
using SBDSTU4145;
using SBBlgPrivateKeyStructure;
using SBStrUtils;
using SBRSA;
using SBRDN;
using SBSymmetricCrypto;
using SBSymmetricCryptoConsts;
using SBDSS;
using SBECPrivateKeyStructure;
using SBECNamedCurves;
using SBSubjectPublicKeyInfo;
using SBPublicKeyCert;
using SBAttributes;
using SBDSTU4145NamedEC;
using SBTypes;
using SBWinCrypt;
using SBPrivateKeyInfo;
using SBPFXUtils;
using SBRSASSAPKCS15;
using SBDSSCommon;
using Microsoft.Win32;

namespace SBWinCrypt
{
public struct _CERT_SYSTEM_STORE_INFO 
{
  public uint cbSize;
}
}
