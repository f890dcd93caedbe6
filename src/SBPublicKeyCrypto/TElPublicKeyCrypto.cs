/*
 * Provides the shared signing front end for the RSA, DSA and ECDSA signers. A subclass supplies
 * the signature bound and Sign and Verify over raw input. This base adds the buffer-size
 * negotiation of SignDetached and maps verification outcomes to a result code. KeyMaterial,
 * InputIsHash and HashAlgorithm are state the subclass reads, and KeyMaterial must be set before
 * signing or verifying. GetDigest either copies input that is already a hash or runs a
 * BouncyCastle digest found by the hash algorithm's OID.
 */
using SBCryptoProv;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Security;

namespace SBPublicKeyCrypto
{
	/// <summary>
	/// Signs and verifies with a key material. SignDetached follows the two-call rule; the size
	/// it reports before signing is an upper bound, the size after signing the real one.
	/// </summary>
	public abstract class TElPublicKeyCrypto
	{
		protected TElCustomCryptoProvider FCryptoProvider;
		protected TElPublicKeyMaterial FKeyMaterial;
		protected bool FInputIsHash;
		/// <summary>
		/// Stays SB_ALGORITHM_UNKNOWN until set, which lets a subclass fall back to a hash of its
		/// own choosing.
		/// </summary>
		protected int FHashAlgorithm;

		protected TElPublicKeyCrypto(TElCustomCryptoProvider CryptoProvider)
		{
			FCryptoProvider = CryptoProvider;
			FHashAlgorithm = SBConstants.__Global.SB_ALGORITHM_UNKNOWN;
		}

		protected internal abstract int GetSignatureBound();

		protected internal abstract byte[] Sign(byte[] InBuffer, int InStartIndex, int InSize);

		protected internal abstract bool Verify(byte[] InBuffer, int InStartIndex, int InSize, byte[] Signature);

		public void SignDetached(byte[] InBuffer, int InStartIndex, int InSize, ref byte[] OutBuffer, int OutStartIndex, ref int OutSize)
		{
			int Bound = GetSignatureBound();
			// On a first call with a null or short buffer only the bound is returned, and the
			// caller allocates that many bytes and calls again; for example, a 2048-bit RSA key
			// reports 256.
			if (OutBuffer == null || OutSize < Bound)
			{
				OutSize = Bound;
				return;
			}
			byte[] Signature = Sign(InBuffer, InStartIndex, InSize);
			SBUtils.__Global.Move(Signature, 0, OutBuffer, OutStartIndex, Signature.Length);
			OutSize = Signature.Length;
		}

		public TSBPublicKeyVerificationResult VerifyDetached(byte[] InBuffer, int InStartIndex, int InSize, byte[] SigBuffer, int SigStartIndex, int SigSize)
		{
			// A missing key counts as a failure to check, kept apart from a signature that does
			// not match.
			if (FKeyMaterial == null)
				return TSBPublicKeyVerificationResult.pkvrFailure;
			try
			{
				// The signature is copied out of SigBuffer so that Verify receives exactly SigSize
				// bytes starting at offset 0.
				return Verify(InBuffer, InStartIndex, InSize, SBUtils.__Global.CloneBuffer(SigBuffer, SigStartIndex, SigSize)) ?
					TSBPublicKeyVerificationResult.pkvrSuccess : TSBPublicKeyVerificationResult.pkvrInvalidSignature;
			}
			catch (EElPublicKeyCryptoError)
			{
				// This library's own errors, such as an unsupported hash or a missing private key,
				// mean the check could not run, while BouncyCastle and .NET crypto errors count as
				// a bad signature.
				return TSBPublicKeyVerificationResult.pkvrFailure;
			}
			catch (CryptoException)
			{
				return TSBPublicKeyVerificationResult.pkvrInvalidSignature;
			}
			catch (System.Security.Cryptography.CryptographicException)
			{
				return TSBPublicKeyVerificationResult.pkvrInvalidSignature;
			}
		}

		internal static IDigest CreateDigest(int HashAlgorithm)
		{
			byte[] OID = SBUtils.__Global.GetOIDByHashAlgorithm(HashAlgorithm);
			// An empty OID means the hash code has no known OID; DigestUtilities is then looked up
			// by the dotted OID string.
			if (OID.Length == 0)
				throw new EElPublicKeyCryptoError("Unsupported hash algorithm");
			return DigestUtilities.GetDigest(SBUtils.__Global.OIDToStr(OID));
		}

		// The input itself when InputIsHash, else its digest.
		internal byte[] GetDigest(byte[] Buffer, int StartIndex, int Size, int HashAlgorithm)
		{
			if (FInputIsHash)
				return SBUtils.__Global.CloneBuffer(Buffer, StartIndex, Size);
			IDigest Digest = CreateDigest(HashAlgorithm);
			// The result is sized by the digest, for example 32 bytes for SHA-256.
			byte[] Result = new byte[Digest.GetDigestSize()];
			Digest.BlockUpdate(Buffer, StartIndex, Size);
			Digest.DoFinal(Result, 0);
			return Result;
		}

		public TElPublicKeyMaterial KeyMaterial
		{
			get { return FKeyMaterial; }
			set { FKeyMaterial = value; }
		}

		public bool InputIsHash
		{
			get { return FInputIsHash; }
			set { FInputIsHash = value; }
		}

		public int HashAlgorithm
		{
			get { return FHashAlgorithm; }
			set { FHashAlgorithm = value; }
		}
	}
}
