/*
 * Implements RSA signing and verifying for the base class's detached calls. It chooses PKCS#1 v1.5
 * or PSS from CryptoType, which the constructor sets to PSS only for algorithm code 11. Both paths
 * hash the input, or take it as a hash, with the algorithm from GetHashAlgorithm. They then run
 * BouncyCastle with parameters exported from the RSA key material, which must be set as
 * KeyMaterial first. The salt size and MGF hash for PSS come from that key material.
 */
using SBASN1Tree;
using SBCryptoProv;
using Org.BouncyCastle.Crypto.Encodings;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Signers;

namespace SBPublicKeyCrypto
{
	/// <summary>
	/// RSA signatures: PKCS#1 v1.5 over the DigestInfo, and PSS with the salt, MGF hash and
	/// trailer of the key material. BouncyCastle does both, since .NET has neither raw RSA nor
	/// PSS with another salt length.
	/// </summary>
	public class TElRSAPublicKeyCrypto : TElPublicKeyCrypto
	{
		protected int FAlgorithm;
		protected bool FUseAlgorithmPrefix;
		protected TSBRSAPublicKeyCryptoType FCryptoType;

		public TElRSAPublicKeyCrypto(int Algorithm, TElCustomCryptoProvider CryptoProvider) : base(CryptoProvider)
		{
			FAlgorithm = Algorithm;
			FUseAlgorithmPrefix = true;
			FCryptoType = Algorithm == 11 ? TSBRSAPublicKeyCryptoType.rsapktPSS : TSBRSAPublicKeyCryptoType.rsapktPKCS1;
		}

		/// <summary>
		/// Without an algorithm code, the hash must come from HashAlgorithm, from the key for PSS,
		/// or from the signature itself when verifying PKCS#1.
		/// </summary>
		public TElRSAPublicKeyCrypto(TElCustomCryptoProvider CryptoProvider) : this(SBConstants.__Global.SB_ALGORITHM_UNKNOWN, CryptoProvider)
		{
		}

		private TElRSAKeyMaterial Key
		{
			get { return (TElRSAKeyMaterial)FKeyMaterial; }
		}

		// The explicit hash, else the one of the signature algorithm, else (PSS) the key's.
		private int GetHashAlgorithm()
		{
			int Result = FHashAlgorithm;
			if (Result == SBConstants.__Global.SB_ALGORITHM_UNKNOWN)
				Result = SBUtils.__Global.GetHashAlgorithmBySigAlgorithm(FAlgorithm);
			if (Result == SBConstants.__Global.SB_ALGORITHM_UNKNOWN && FCryptoType == TSBRSAPublicKeyCryptoType.rsapktPSS)
				Result = Key.FHashAlgorithm;
			return Result;
		}

		private PssSigner CreatePSSSigner(int HashAlgorithm)
		{
			// A raw signer is fed the digest rather than the message, which is why Sign and Verify
			// pass it GetDigest's output.
			return PssSigner.CreateRawSigner(new RsaBlindedEngine(), CreateDigest(HashAlgorithm), CreateDigest(Key.FMGFHashAlgorithm),
				Key.FSaltSize, PssSigner.TrailerImplicit);
		}

		private static byte[] WriteDigestInfo(int HashAlgorithm, byte[] Digest)
		{
			// Builds a DigestInfo: the hash AlgorithmIdentifier with a NULL parameter, followed by
			// the digest as an OCTET STRING. PKCS#1 v1.5 pads this block, and Verify compares
			// against it.
			return SBASN1.__Global.WriteSequence(new byte[][] { SBASN1.__Global.WriteSequence(new byte[][] {
				SBASN1.__Global.WriteOID(SBUtils.__Global.GetOIDByHashAlgorithm(HashAlgorithm)), SBASN1.__Global.WriteNULL() }),
				SBASN1.__Global.WriteOctetString(Digest) });
		}

		protected internal override int GetSignatureBound()
		{
			// The modulus length in bytes rounded up; for example, (2047+7)/8 = 256.
			return (Key.Bits + 7) / 8;
		}

		protected internal override byte[] Sign(byte[] InBuffer, int InStartIndex, int InSize)
		{
			int HashAlgorithm = GetHashAlgorithm();
			if (FCryptoType == TSBRSAPublicKeyCryptoType.rsapktPSS)
			{
				PssSigner Signer = CreatePSSSigner(HashAlgorithm);
				Signer.Init(true, Key.GetPrivateKeyParameters());
				byte[] Digest = GetDigest(InBuffer, InStartIndex, InSize, HashAlgorithm);
				Signer.BlockUpdate(Digest, 0, Digest.Length);
				return Signer.GenerateSignature();
			}
			byte[] Block = WriteDigestInfo(HashAlgorithm, GetDigest(InBuffer, InStartIndex, InSize, HashAlgorithm));
			Pkcs1Encoding Encoding = new Pkcs1Encoding(new RsaBlindedEngine());
			Encoding.Init(true, Key.GetPrivateKeyParameters());
			// The encoder may return fewer bytes when the result has leading zeros, so Pad
			// restores the full modulus length.
			return TElPublicKeyMaterial.Pad(Encoding.ProcessBlock(Block, 0, Block.Length), GetSignatureBound());
		}

		protected internal override bool Verify(byte[] InBuffer, int InStartIndex, int InSize, byte[] Signature)
		{
			int HashAlgorithm = GetHashAlgorithm();
			if (FCryptoType == TSBRSAPublicKeyCryptoType.rsapktPSS)
			{
				PssSigner Signer = CreatePSSSigner(HashAlgorithm);
				Signer.Init(false, Key.GetPublicKeyParameters());
				byte[] Digest = GetDigest(InBuffer, InStartIndex, InSize, HashAlgorithm);
				Signer.BlockUpdate(Digest, 0, Digest.Length);
				return Signer.VerifySignature(Signature);
			}
			Pkcs1Encoding Encoding = new Pkcs1Encoding(new RsaBlindedEngine());
			Encoding.Init(false, Key.GetPublicKeyParameters());
			// Recovers the padded DigestInfo. Bad padding throws a BouncyCastle CryptoException,
			// which VerifyDetached reports as an invalid signature.
			byte[] Block = Encoding.ProcessBlock(Signature, 0, Signature.Length);
			// Without a known hash, the one named in the recovered DigestInfo is used.
			if (HashAlgorithm == SBConstants.__Global.SB_ALGORITHM_UNKNOWN)
			{
				TElASN1ConstrainedTag DigestInfo = TElPublicKeyMaterial.ReadElement(Block, 0, Block.Length) as TElASN1ConstrainedTag;
				TElASN1ConstrainedTag Algorithm = DigestInfo != null && DigestInfo.Count == 2 ? DigestInfo.GetField(0) as TElASN1ConstrainedTag : null;
				if (Algorithm == null || Algorithm.Count < 1 || !Algorithm.GetField(0).CheckType(SBASN1.__Global.SB_ASN1_OID, false))
					return false;
				HashAlgorithm = SBUtils.__Global.GetHashAlgorithmByOID(((TElASN1SimpleTag)Algorithm.GetField(0)).Content);
			}
			// The whole encoded DigestInfo is compared, so any difference in hash OID, parameter
			// encoding or digest gives false.
			return SBUtils.__Global.CompareContent(Block, WriteDigestInfo(HashAlgorithm, GetDigest(InBuffer, InStartIndex, InSize, HashAlgorithm)));
		}

		public bool UseAlgorithmPrefix
		{
			get { return FUseAlgorithmPrefix; }
			set { FUseAlgorithmPrefix = value; }
		}

		public TSBRSAPublicKeyCryptoType CryptoType
		{
			get { return FCryptoType; }
			set { FCryptoType = value; }
		}
	}
}
