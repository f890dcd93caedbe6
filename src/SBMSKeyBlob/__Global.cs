using System;
using System.Buffers.Binary;
using System.Formats.Asn1;
using System.Numerics;
using System.Security.Cryptography;

namespace SBMSKeyBlob
{
	/// <summary>
	/// Converts DER private keys (PKCS#1 RSAPrivateKey, or the DSA SEQUENCE {0, p, q, g, y, x})
	/// to and from Microsoft PRIVATEKEYBLOBs.
	/// </summary>
	public class __Global
	{
		public const int SB_MSKEYBLOB_ERROR_INVALID_FORMAT = 1;
		public const int SB_MSKEYBLOB_ERROR_BUFFER_TOO_SMALL = 2;

		public static bool WriteMSKeyBlob(byte[] Key, ref byte[] Blob, ref int BlobSize, int KeyType)
		{
			byte[] Result;
			try
			{
				if (KeyType == 1)
				{
					using (RSA Rsa = RSA.Create())
					using (RSACryptoServiceProvider Csp = new RSACryptoServiceProvider())
					{
						Rsa.ImportRSAPrivateKey(Key, out _);
						Csp.ImportParameters(Rsa.ExportParameters(true));
						Result = Csp.ExportCspBlob(true);
					}
				}
				else if (KeyType == 2)
				{
					AsnReader Seq = new AsnReader(Key, AsnEncodingRules.BER).ReadSequence();
					Seq.ReadInteger();
					BigInteger P = Seq.ReadInteger(), Q = Seq.ReadInteger(), G = Seq.ReadInteger();
					Seq.ReadInteger();
					BigInteger X = Seq.ReadInteger();
					int Len = Unsigned(P).Length;
					// The CryptoAPI's version-2 DSS blob: BLOBHEADER, "DSS2", the bit length, p, q, g
					// and x little-endian, then a DSSSEED whose counter 0xFFFFFFFF says there is no seed.
					Result = new byte[80 + 2 * Len];
					new byte[] { 7, 2, 0, 0, 0, 0x22, 0, 0, 0x44, 0x53, 0x53, 0x32 }.CopyTo(Result, 0);
					BinaryPrimitives.WriteInt32LittleEndian(Result.AsSpan(12), Len * 8);
					int Offset = 16;
					foreach ((BigInteger V, int Size) in new[] { (P, Len), (Q, 20), (G, Len), (X, 20) })
					{
						byte[] B = Unsigned(V, Size);
						if (B.Length > Size)
							return false;
						Array.Reverse(B);
						B.CopyTo(Result, Offset);
						Offset += Size;
					}
					Array.Fill(Result, (byte)0xFF, Offset, 24);
				}
				else
					return false;
			}
			catch (Exception e) when (e is CryptographicException || e is AsnContentException || e is ArgumentException)
			{
				return false;
			}
			// A size of -1 asks for the blob to be allocated here.
			if (BlobSize == -1)
				Blob = new byte[Result.Length];
			else if (Blob == null || BlobSize < Result.Length || Blob.Length < Result.Length)
			{
				BlobSize = Result.Length;
				return false;
			}
			SBUtils.__Global.Move(Result, 0, Blob, 0, Result.Length);
			BlobSize = Result.Length;
			return true;
		}

		/// <summary>
		/// Gives 0 when Key received the DER key, with KeylenBits set to the key's size.
		/// </summary>
		public static int ParseMSKeyBlob(byte[] Blob, ref byte[] Key, ref int KeySize, out int KeylenBits)
		{
			byte[] Result;
			KeylenBits = 0;
			try
			{
				if (Blob == null || Blob.Length < 12 || Blob[0] != 7)
					return SB_MSKEYBLOB_ERROR_INVALID_FORMAT;
				string Magic = System.Text.Encoding.ASCII.GetString(Blob, 8, 4);
				if (Magic == "RSA2")
				{
					using (RSACryptoServiceProvider Csp = new RSACryptoServiceProvider())
					using (RSA Rsa = RSA.Create())
					{
						Csp.ImportCspBlob(Blob);
						Rsa.ImportParameters(Csp.ExportParameters(true));
						Result = Rsa.ExportRSAPrivateKey();
						KeylenBits = Rsa.KeySize;
					}
				}
				else if (Magic == "DSS2")
				{
					int Len = BinaryPrimitives.ReadInt32LittleEndian(Blob.AsSpan(12)) / 8;
					BigInteger P = new BigInteger(Blob.AsSpan(16, Len), true), Q = new BigInteger(Blob.AsSpan(16 + Len, 20), true),
						G = new BigInteger(Blob.AsSpan(36 + Len, Len), true), X = new BigInteger(Blob.AsSpan(36 + 2 * Len, 20), true);
					// The blob holds no public value: y is g^x mod p.
					Result = SBPublicKeyCrypto.TElPublicKeyMaterial.WriteIntegers(new byte[1], Unsigned(P), Unsigned(Q), Unsigned(G),
						Unsigned(BigInteger.ModPow(G, X, P)), Unsigned(X));
					KeylenBits = Len * 8;
				}
				else
					return SB_MSKEYBLOB_ERROR_INVALID_FORMAT;
			}
			catch (Exception e) when (e is CryptographicException || e is ArgumentException)
			{
				return SB_MSKEYBLOB_ERROR_INVALID_FORMAT;
			}
			if (Key == null || KeySize < Result.Length || Key.Length < Result.Length)
			{
				KeySize = Result.Length;
				return SB_MSKEYBLOB_ERROR_BUFFER_TOO_SMALL;
			}
			SBUtils.__Global.Move(Result, 0, Key, 0, Result.Length);
			KeySize = Result.Length;
			return 0;
		}

		private static byte[] Unsigned(BigInteger V, int Length = 0)
		{
			byte[] B = V.ToByteArray(true, true);
			if (B.Length >= Length)
				return B;
			byte[] Result = new byte[Length];
			Array.Copy(B, 0, Result, Length - B.Length, B.Length);
			return Result;
		}
	}
}
