using System.Security.Cryptography;
using SBCryptoProv;

namespace SBPublicKeyCrypto
{
	/// <summary>
	/// ECDSA signatures as DER SEQUENCE{r, s}. The hash is the one set, else the one of the
	/// signature algorithm, else (ecdsa-with-Recommended and others) the one suiting the curve.
	/// </summary>
	public class TElECDSAPublicKeyCrypto : TElPublicKeyCrypto
	{
		protected int FAlgorithm;

		public TElECDSAPublicKeyCrypto(int Algorithm, TElCustomCryptoProvider CryptoProvider) : base(CryptoProvider)
		{
			FAlgorithm = Algorithm;
		}

		public TElECDSAPublicKeyCrypto(byte[] AlgorithmOID, TElCustomCryptoProvider CryptoProvider) : this(SBUtils.__Global.GetSigAlgorithmByOID(AlgorithmOID), CryptoProvider)
		{
		}

		private TElECKeyMaterial Key
		{
			get { return (TElECKeyMaterial)FKeyMaterial; }
		}

		private int GetHashAlgorithm()
		{
			int Result = FHashAlgorithm;
			if (Result == SBConstants.__Global.SB_ALGORITHM_UNKNOWN)
				Result = SBUtils.__Global.GetHashAlgorithmBySigAlgorithm(FAlgorithm);
			if (Result == SBConstants.__Global.SB_ALGORITHM_UNKNOWN)
				Result = Key.RecommendedHashAlgorithm;
			return Result;
		}

		// Two INTEGERs of at most |n| + 1 content octets, with their headers and the SEQUENCE's.
		protected internal override int GetSignatureBound()
		{
			return 2 * Key.N.Length + 10;
		}

		protected internal override byte[] Sign(byte[] InBuffer, int InStartIndex, int InSize)
		{
			if (!Key.SecretKey)
				throw new EElPublicKeyCryptoError("Private key is not available");
			return Key.FKey.SignHash(GetDigest(InBuffer, InStartIndex, InSize, GetHashAlgorithm()), DSASignatureFormat.Rfc3279DerSequence);
		}

		protected internal override bool Verify(byte[] InBuffer, int InStartIndex, int InSize, byte[] Signature)
		{
			return Key.FKey.VerifyHash(GetDigest(InBuffer, InStartIndex, InSize, GetHashAlgorithm()), Signature, DSASignatureFormat.Rfc3279DerSequence);
		}
	}
}
