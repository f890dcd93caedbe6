using System.Security.Cryptography;
using SBCryptoProv;

namespace SBPublicKeyCrypto
{
	/// <summary>
	/// DSA signatures as DER SEQUENCE{r, s} (RFC 3279); the hash is SHA-1 unless set.
	/// </summary>
	public class TElDSAPublicKeyCrypto : TElPublicKeyCrypto
	{
		protected int FAlgorithm;

		public TElDSAPublicKeyCrypto(int Algorithm, TElCustomCryptoProvider CryptoProvider) : base(CryptoProvider)
		{
			FAlgorithm = Algorithm;
		}

		public TElDSAPublicKeyCrypto(TElCustomCryptoProvider CryptoProvider) : this(5, CryptoProvider)
		{
		}

		private int GetHashAlgorithm()
		{
			if (FHashAlgorithm != SBConstants.__Global.SB_ALGORITHM_UNKNOWN)
				return FHashAlgorithm;
			return SBConstants.__Global.SB_ALGORITHM_DGST_SHA1;
		}

		// Two INTEGERs of at most |q| + 1 content octets, with their headers and the SEQUENCE's.
		protected internal override int GetSignatureBound()
		{
			return 2 * ((TElDSAKeyMaterial)FKeyMaterial).FQ.Length + 10;
		}

		protected internal override byte[] Sign(byte[] InBuffer, int InStartIndex, int InSize)
		{
			using (DSA Key = ((TElDSAKeyMaterial)FKeyMaterial).CreateKey())
				return Key.CreateSignature(GetDigest(InBuffer, InStartIndex, InSize, GetHashAlgorithm()), DSASignatureFormat.Rfc3279DerSequence);
		}

		protected internal override bool Verify(byte[] InBuffer, int InStartIndex, int InSize, byte[] Signature)
		{
			using (DSA Key = ((TElDSAKeyMaterial)FKeyMaterial).CreateKey())
				return Key.VerifySignature(GetDigest(InBuffer, InStartIndex, InSize, GetHashAlgorithm()), Signature, DSASignatureFormat.Rfc3279DerSequence);
		}
	}
}
