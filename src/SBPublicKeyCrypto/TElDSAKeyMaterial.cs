/*
 * Holds a DSA key as unsigned big-endian byte arrays. It uses .NET DSA to generate keys and,
 * through CreateKey, to sign and verify for TElDSAPublicKeyCrypto. LoadParameters and
 * SaveParameters exchange p, q and g with an algorithm identifier. LoadPublic replaces y and
 * clears x, and ExportPublicKey copies out the public values. An empty X marks a public-only key.
 */
using System.Security.Cryptography;
using SBAlgorithmIdentifier;
using SBCryptoProv;

namespace SBPublicKeyCrypto
{
	/// <summary>
	/// A DSA key. The secret part is saved as the OpenSSL SEQUENCE{0, p, q, g, y, x}, the public
	/// part as the INTEGER y. Numbers are kept unsigned big-endian.
	/// </summary>
	public class TElDSAKeyMaterial : TElPublicKeyMaterial
	{
		internal byte[] FP;
		internal byte[] FQ;
		internal byte[] FG;
		internal byte[] FY;
		internal byte[] FX;

		public TElDSAKeyMaterial(TElCustomCryptoProvider CryptoProvider = null) : base(CryptoProvider)
		{
			FP = FQ = FG = FY = FX = SBUtils.__Global.EmptyBuffer;
		}

		public override void Generate(int Bits)
		{
			// Bits goes to the platform, which decides which sizes it supports.
			// ExportParameters(true) includes X, and the .NET key is disposed once its values are
			// copied.
			using (DSA Key = DSA.Create(Bits))
			{
				DSAParameters Params = Key.ExportParameters(true);
				FP = Params.P;
				FQ = Params.Q;
				FG = Params.G;
				FY = Params.Y;
				FX = Params.X;
			}
		}

		public override void LoadParameters(TElAlgorithmIdentifier AlgorithmIdentifier)
		{
			// An identifier with an empty P leaves the current domain in place.
			if (AlgorithmIdentifier is TElDSAAlgorithmIdentifier && ((TElDSAAlgorithmIdentifier)AlgorithmIdentifier).P.Length > 0)
			{
				FP = ((TElDSAAlgorithmIdentifier)AlgorithmIdentifier).P;
				FQ = ((TElDSAAlgorithmIdentifier)AlgorithmIdentifier).Q;
				FG = ((TElDSAAlgorithmIdentifier)AlgorithmIdentifier).G;
			}
		}

		public override void SaveParameters(TElAlgorithmIdentifier AlgorithmIdentifier)
		{
			if (AlgorithmIdentifier is TElDSAAlgorithmIdentifier)
			{
				((TElDSAAlgorithmIdentifier)AlgorithmIdentifier).P = FP;
				((TElDSAAlgorithmIdentifier)AlgorithmIdentifier).Q = FQ;
				((TElDSAAlgorithmIdentifier)AlgorithmIdentifier).G = FG;
			}
		}

		public override void LoadPublic(byte[] Buffer, int StartIndex, int Count)
		{
			FY = Unsigned(ReadElement(Buffer, StartIndex, Count));
			FX = SBUtils.__Global.EmptyBuffer;
		}

		public override void SavePublic(ref byte[] Buffer, int StartIndex, ref int Count)
		{
			WriteBuffer(SBASN1.__Global.WriteInteger(FY, SBASN1.__Global.SB_ASN1_INTEGER), ref Buffer, StartIndex, ref Count);
		}

		public override void LoadSecret(byte[] Buffer, int StartIndex, int Count)
		{
			// Values[0] is the version and is ignored.
			byte[][] Values = ReadIntegers(ReadElement(Buffer, StartIndex, Count), 6);
			FP = Values[1];
			FQ = Values[2];
			FG = Values[3];
			FY = Values[4];
			FX = Values[5];
		}

		public override void SaveSecret(ref byte[] Buffer, int StartIndex, ref int Count)
		{
			// The single zero octet is written as the leading version INTEGER 0, which LoadSecret
			// skips.
			WriteBuffer(SecretKey ? WriteIntegers(new byte[1], FP, FQ, FG, FY, FX) : SBUtils.__Global.EmptyBuffer, ref Buffer, StartIndex, ref Count);
		}

		public override TElPublicKeyMaterial Clone()
		{
			TElDSAKeyMaterial Result = new TElDSAKeyMaterial(FCryptoProvider);
			Result.FP = FP;
			Result.FQ = FQ;
			Result.FG = FG;
			Result.FY = FY;
			Result.FX = FX;
			return Result;
		}

		// .NET wants G and Y as long as P, and X as long as Q.
		internal DSA CreateKey()
		{
			DSAParameters Params = new DSAParameters();
			Params.P = FP;
			Params.Q = FQ;
			// A G whose top octet is zero may be stored as 127 octets against a 128-octet P; Pad
			// brings it to 128.
			Params.G = Pad(FG, FP.Length);
			Params.Y = Pad(FY, FP.Length);
			if (SecretKey)
				Params.X = Pad(FX, FQ.Length);
			return DSA.Create(Params);
		}

		public bool ExportPublicKey(ref byte[] P, int PIndex, ref int PSize, ref byte[] Q, int QIndex, ref int QSize,
			ref byte[] G, int GIndex, ref int GSize, ref byte[] Y, int YIndex, ref int YSize)
		{
			// Each Size is the room from its Index and must cover the whole value; if any one is
			// short, nothing is copied.
			bool Result = PSize >= FP.Length && QSize >= FQ.Length && GSize >= FG.Length && YSize >= FY.Length;
			if (Result)
			{
				SBUtils.__Global.Move(FP, 0, P, PIndex, FP.Length);
				SBUtils.__Global.Move(FQ, 0, Q, QIndex, FQ.Length);
				SBUtils.__Global.Move(FG, 0, G, GIndex, FG.Length);
				SBUtils.__Global.Move(FY, 0, Y, YIndex, FY.Length);
			}
			// The sizes are set on both paths. A call with zero sizes and null buffers therefore
			// returns false with the needed lengths, for example PSize 128.
			PSize = FP.Length;
			QSize = FQ.Length;
			GSize = FG.Length;
			YSize = FY.Length;
			return Result;
		}

		public override bool SecretKey
		{
			get { return FX.Length > 0; }
		}

		public override bool Valid
		{
			get
			{
				return FY.Length > 0 && (!SecretKey || ToBigInteger(FG).ModPow(ToBigInteger(FX), ToBigInteger(FP)).Equals(ToBigInteger(FY)));
			}
		}

		public override int Bits
		{
			get { return ToBigInteger(FP).BitLength; }
		}

		public byte[] P
		{
			get { return FP; }
		}

		public byte[] Q
		{
			get { return FQ; }
		}

		public byte[] G
		{
			get { return FG; }
		}

		public byte[] Y
		{
			get { return FY; }
		}

		public byte[] X
		{
			get { return FX; }
		}
	}
}
