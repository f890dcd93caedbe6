using System;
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
					DSAParameters P = new DSAParameters();
					P.P = Unsigned(Seq.ReadInteger());
					P.Q = Unsigned(Seq.ReadInteger(), 20);
					P.G = Unsigned(Seq.ReadInteger(), P.P.Length);
					P.Y = Unsigned(Seq.ReadInteger(), P.P.Length);
					P.X = Unsigned(Seq.ReadInteger(), P.Q.Length);
					using (DSACryptoServiceProvider Csp = new DSACryptoServiceProvider())
					{
						Csp.ImportParameters(P);
						Result = Csp.ExportCspBlob(true);
					}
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
				else if (Magic == "DSS2" || Magic == "DSS4")
				{
					using (DSACryptoServiceProvider Csp = new DSACryptoServiceProvider())
					{
						Csp.ImportCspBlob(Blob);
						DSAParameters P = Csp.ExportParameters(true);
						AsnWriter W = new AsnWriter(AsnEncodingRules.DER);
						W.PushSequence();
						W.WriteInteger(0);
						foreach (byte[] V in new byte[][] { P.P, P.Q, P.G, P.Y, P.X })
							W.WriteInteger(new BigInteger(V, true, true));
						W.PopSequence();
						Result = W.Encode();
						KeylenBits = P.P.Length * 8;
					}
				}
				else
					return SB_MSKEYBLOB_ERROR_INVALID_FORMAT;
			}
			catch (CryptographicException)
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
