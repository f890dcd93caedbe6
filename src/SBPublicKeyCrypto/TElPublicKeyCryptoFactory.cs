/*
 * Maps a numeric signature algorithm code to the RSA, DSA or ECDSA signer, all built on the
 * provider given to the constructor. It also turns an encoded private key into key material by
 * trial: PEM text is unwrapped first, then each key type tries to parse the DER in turn, and the
 * first that accepts it is returned.
 */
using System;
using SBCryptoProv;

namespace SBPublicKeyCrypto
{
	public class TElPublicKeyCryptoFactory
	{
		protected TElCustomCryptoProvider FCryptoProvider;

		public TElPublicKeyCryptoFactory(TElCustomCryptoProvider CryptoProvider)
		{
			FCryptoProvider = CryptoProvider;
		}

		/// <summary>
		/// The signer of a signature algorithm code, or null.
		/// </summary>
		public TElPublicKeyCrypto CreateInstance(int Algorithm)
		{
			// Codes outside the listed cases yield null, so callers must check the result before
			// use.
			switch (Algorithm)
			{
				case 1:
				case 2:
				case 3:
				case 7:
				case 8:
				case 9:
				case 10:
				case 11:
				case 13:
					return new TElRSAPublicKeyCrypto(Algorithm, FCryptoProvider);
				case 4:
				case 5:
					return new TElDSAPublicKeyCrypto(Algorithm, FCryptoProvider);
				case 15:
				case 16:
				case 17:
				case 18:
				case 19:
				case 20:
				case 22:
					return new TElECDSAPublicKeyCrypto(Algorithm, FCryptoProvider);
				default:
					return null;
			}
		}

		/// <summary>
		/// Loads a private key given as DER or PEM (decrypted with Passphrase when encrypted):
		/// PKCS#1 RSA, the OpenSSL DSA form or an ECPrivateKey.
		/// </summary>
		public TElPublicKeyMaterial CreateKeyInstance(byte[] Buffer, int StartIndex, int Size, string Passphrase)
		{
			byte[] Key = SBUtils.__Global.CloneBuffer(Buffer, StartIndex, Size);
			if (SBUtils.__Global.SBPos(SBUtils.__Global.BytesOfString("-----BEGIN"), Key, 0) >= 0)
			{
				byte[] Decoded = null;
				int DecodedSize = 0;
				string Header = "";
				int Result = SBPEM.__Global.Decode(Key, ref Decoded, Passphrase, ref DecodedSize, ref Header);
				// Decode reports the needed size when the output is too small, so the buffer is
				// grown to DecodedSize and decoding runs once more.
				if (Result == SBPEM.__Global.PEM_DECODE_RESULT_NOT_ENOUGH_SPACE)
				{
					SBUtils.__Global.SetLength(ref Decoded, DecodedSize);
					Result = SBPEM.__Global.Decode(Key, ref Decoded, Passphrase, ref DecodedSize, ref Header);
				}
				if (Result != 0)
					throw new EElPublicKeyCryptoError("Invalid PEM data", Result, 0);
				// Only the first DecodedSize bytes of the decode buffer hold the key.
				Key = SBUtils.__Global.CloneBuffer(Decoded, 0, DecodedSize);
			}
			TElPublicKeyMaterial[] Candidates = new TElPublicKeyMaterial[] { new TElRSAKeyMaterial(FCryptoProvider),
				new TElDSAKeyMaterial(FCryptoProvider), new TElECKeyMaterial(FCryptoProvider) };
			// The order matters: RSA is tried first, then DSA, then EC. A candidate whose
			// LoadSecret throws is disposed and the next one tried, and if all three fail the
			// unsupported-format error is thrown.
			foreach (TElPublicKeyMaterial Candidate in Candidates)
				try
				{
					Candidate.LoadSecret(Key, 0, Key.Length);
					return Candidate;
				}
				catch (Exception)
				{
					Candidate.Dispose();
				}
			throw new EElPublicKeyCryptoError("Unsupported key format");
		}
	}
}
