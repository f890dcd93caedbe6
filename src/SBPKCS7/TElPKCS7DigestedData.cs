using System;
using System.Runtime.InteropServices;
using SBUtils;
using SBASN1Tree;
using SBX509;
using SBConstants;
using SBSubjectPublicKeyInfo;
using SBSHA512;
using SBSHA384;
using SBSHA2;
using SBSHA256;
using SBSHA1;
using SBHashFunction;
using SBMD5;
using SBMD4;
using SBMD2;
using SBAlgorithmIdentifier;
using SBRDN;
using SBPublicKeyCrypto;
using SBSymmetricCrypto;
using SBSymmetricCryptoConsts;
using SBRSAPrivateKeyStructure;
using SBDSAPrivateKeyStructure;
using SBDSTU4145PrivateKeyStructure;
using SBBlgPrivateKeyStructure;
using SBProvOpenSSLCommon;
using SBProvOpenSSLConsts;
using SBAES;
using SBDES;
using SBIdea;
using SBRC2;
using SBMARS;
using SBSerpent;
using SBBlowfish;
using SBStreams;
using SBDSTU4145;
using SBTextCert;
using SBCustomCertStorage;
using SBDiffieHellman;
using SBTypes;
using SBStrUtils;
using SBRSASSAPKCS15;
using SBDSS;
using SBPKCS7Utils;
using SBProvOpenSSLUtils;
using SBProvOpenSSLRSA;
using SBCAdES;
using SBConstantsSynced;
using SBDSSCommon;
using SBPublicKeyCert;
using SBEncryptedPrivateKeyInfo;
using SBPFXUtils;
using SBPrivateKeyInfo;
using SBCMS;
using SBPKCS12;
using SBPKCS5;
using SBDigestInfo;
using SBECPrivateKeyStructure;
using SBECNamedCurves;
using SBDSTU4145NamedEC;
using SBASN1;
using SBECPubKeyInfo;

namespace SBPKCS7
{
[StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
public class TElPKCS7DigestedData
{
  internal int FVersion;
  internal byte[] FDigestAlgorithm;
  internal byte[] FDigestAlgorithmParams;
  internal byte[] FContent;
  internal byte[] FDigest;

  public byte[] DigestAlgorithm
  {
      get { return FDigestAlgorithm; }
      set { FDigestAlgorithm = value; }
  }

  public byte[] DigestAlgorithmParams
  {
      get { return FDigestAlgorithmParams; }
      set { FDigestAlgorithmParams = value; }
  }

  public byte[] Content
  {
      get { return FContent; }
      set { FContent = value; }
  }

  public byte[] Digest
  {
	  get { return FDigest; }
	  set { FDigest = value; }
  }

  public int Version
  {
      get { return FVersion; }
      set { FVersion = value; }
  }
}
}
