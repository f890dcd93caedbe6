/*
 * Key object for the built-in provider, holding either raw bytes in FValue with FIV or a .NET RSA
 * object. Bits, IsSecret, export and Clone branch on whether FRSA is set, while import decides by
 * the algorithm code fixed at construction.
 */
using System.Security.Cryptography;
using SBCryptoProv;

namespace SBCryptoProvBuiltIn
{
	/// <summary>
	/// An RSA key's secret is its PKCS#1 RSAPrivateKey DER (RFC 8017 A.1.2); any other key's is
	/// its key bytes.
	/// </summary>
	internal class TElBuiltInCryptoKey : TElCustomCryptoKey
	{
		internal int FAlgorithm;
		internal RSA FRSA;

		public TElBuiltInCryptoKey(TElCustomCryptoProvider CryptoProvider, int Algorithm) : base(CryptoProvider)
		{
			FAlgorithm = Algorithm;
		}

		public override int Bits
		{
			// An RSA key reports its modulus size; other keys count value bytes, so a 24-byte 3DES
			// key gives 192 and no value gives 0.
			get { return (FRSA != null) ? FRSA.KeySize : ((FValue != null) ? FValue.Length : 0) * 8; }
		}

		public override bool IsExportable
		{
			get { return true; }
		}

		public override bool IsSecret
		{
			get { return FRSA != null || FValue != null; }
		}

		public override void ExportSecret(ref byte[] Buffer, int StartIndex, ref int Size, SBRDN.TElRelativeDistinguishedName Params = null)
		{
			byte[] Secret = (FRSA != null) ? FRSA.ExportRSAPrivateKey() : (FValue ?? SBUtils.__Global.EmptyBuffer);
			// A null Buffer or a Size below the secret's length is a size query: Size gets the
			// length, nothing is copied and no error is raised.
			if (Buffer == null || Size < Secret.Length)
			{
				Size = Secret.Length;
				return;
			}
			SBUtils.__Global.Move(Secret, 0, Buffer, StartIndex, Secret.Length);
			Size = Secret.Length;
		}

		public override void ImportSecret(byte[] Buffer, int StartIndex, int Size, SBRDN.TElRelativeDistinguishedName Params = null)
		{
			// Only the RSA code parses DER; every other code stores the bytes as the key value.
			if (FAlgorithm != 29697)
			{
				FValue = SBUtils.__Global.CloneBuffer(Buffer, StartIndex, Size);
				return;
			}
			int Read;
			if (FRSA == null)
				FRSA = RSA.Create();
			FRSA.ImportRSAPrivateKey(new System.ReadOnlySpan<byte>(Buffer, StartIndex, Size), out Read);
		}

		public override TElCustomCryptoKey Clone(SBRDN.TElRelativeDistinguishedName Params = null)
		{
			TElBuiltInCryptoKey Result = new TElBuiltInCryptoKey(FCryptoProvider, FAlgorithm);
			Result.FValue = SBUtils.__Global.CloneBuffer(FValue);
			Result.FIV = SBUtils.__Global.CloneBuffer(FIV);
			if (FRSA != null)
			{
				// Exporting and re-importing gives the clone its own RSA object, so disposing
				// either key leaves the other intact.
				byte[] Secret = FRSA.ExportRSAPrivateKey();
				Result.ImportSecret(Secret, 0, Secret.Length);
			}
			return Result;
		}

		protected override void Dispose(bool Disposing)
		{
			if (FRSA != null)
				FRSA.Dispose();
			FRSA = null;
			base.Dispose(Disposing);
		}
	}
}
