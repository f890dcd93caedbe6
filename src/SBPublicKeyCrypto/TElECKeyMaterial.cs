/*
 * Holds an elliptic-curve key in a .NET ECDsa object together with its curve, which is either
 * named by an OID or given by explicit domain values. CurveOID or LoadParameters must set the
 * curve before Generate or LoadPublic; LoadSecret takes the curve from the key itself.
 * ExplicitCurve supplies full domain values both for the BouncyCastle curve that encodes points
 * and for the getters that SaveParameters copies out.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using SBAlgorithmIdentifier;
using SBCryptoProv;
using BigInteger = Org.BouncyCastle.Math.BigInteger;

namespace SBPublicKeyCrypto
{
	/// <summary>
	/// An elliptic-curve key on a named or a specified (prime or binary) curve. .NET holds the
	/// key; BouncyCastle encodes and decodes SEC 1 points, which .NET cannot do in compressed
	/// or hybrid form. The secret part is saved as ECPrivateKey (RFC 5915).
	/// </summary>
	public class TElECKeyMaterial : TElPublicKeyMaterial
	{
		/// <summary>
		/// The .NET key is owned here, and SetKey disposes the previous one. It stays null until a
		/// key is generated or loaded.
		/// </summary>
		internal ECDsa FKey;
		internal bool FSecretKey;
		/// <summary>
		/// ECCurve is a struct, so copying it shares its arrays; it stays empty until a curve is
		/// set.
		/// </summary>
		internal ECCurve FCurve;
		/// <summary>
		/// The content octets of the curve OID, without tag and length; empty for an explicit
		/// curve.
		/// </summary>
		internal byte[] FCurveOID;
		internal int FHashAlgorithm;
		internal bool FCompressPoints;
		internal bool FHybridPoints;

		public TElECKeyMaterial(TElCustomCryptoProvider CryptoProvider = null) : base(CryptoProvider)
		{
			FCurveOID = SBUtils.__Global.EmptyBuffer;
			FHashAlgorithm = SBConstants.__Global.SB_ALGORITHM_UNKNOWN;
		}

		private void SetKey(ECDsa Key, bool Secret)
		{
			if (FKey != null)
				FKey.Dispose();
			FKey = Key;
			FSecretKey = Secret;
		}

		protected override void Dispose(bool Disposing)
		{
			if (Disposing)
				SetKey(null, false);
			base.Dispose(Disposing);
		}

		/// <summary>
		/// Bits is not used: the key size follows FCurve.
		/// </summary>
		public override void Generate(int Bits)
		{
			SetKey(ECDsa.Create(FCurve), true);
		}

		public override void LoadParameters(TElAlgorithmIdentifier AlgorithmIdentifier)
		{
			TElECAlgorithmIdentifier EC = AlgorithmIdentifier as TElECAlgorithmIdentifier;
			if (EC == null)
				return;
			if (EC.SpecifiedCurve)
			{
				FCurveOID = SBUtils.__Global.EmptyBuffer;
				FCurve = new ECCurve();
				// 0x6002 is the binary-field type, as FieldType and SaveParameters show; any other
				// value is taken as a prime field.
				if (EC.FieldType == 0x6002)
				{
					FCurve.CurveType = ECCurve.ECCurveType.Characteristic2;
					FCurve.Polynomial = Polynomial(EC.M, EC.K1, EC.K2, EC.K3);
				}
				else
				{
					FCurve.CurveType = ECCurve.ECCurveType.PrimeShortWeierstrass;
					FCurve.Prime = EC.P;
				}
				// Encoders may drop the leading zeros of A and B; .NET wants field-sized values.
				int Length = EC.FieldType == 0x6002 ? (EC.M + 7) / 8 : EC.P.Length;
				FCurve.A = Pad(EC.A, Length);
				FCurve.B = Pad(EC.B, Length);
				FCurve.Order = EC.N;
				FCurve.Cofactor = BigInteger.ValueOf(EC.H).ToByteArrayUnsigned();
				FCurve.Seed = EC.Seed.Length > 0 ? EC.Seed : null;
				// The base point may be in compressed or hybrid form. It is decoded with
				// BouncyCastle against the curve built so far, which needs no G, and normalized to
				// affine X and Y.
				Org.BouncyCastle.Math.EC.ECPoint G = CreateCurve(FCurve).DecodePoint(EC.Base).Normalize();
				FCurve.G = new ECPoint { X = G.AffineXCoord.GetEncoded(), Y = G.AffineYCoord.GetEncoded() };
			}
			else if (EC.Curve.Length > 0)
				CurveOID = EC.Curve;
			FCompressPoints = EC.CompressPoints;
			FHybridPoints = EC.HybridPoints;
			FHashAlgorithm = EC.HashAlgorithm;
		}

		public override void SaveParameters(TElAlgorithmIdentifier AlgorithmIdentifier)
		{
			TElECAlgorithmIdentifier EC = AlgorithmIdentifier as TElECAlgorithmIdentifier;
			if (EC == null)
				return;
			EC.CompressPoints = FCompressPoints;
			EC.HybridPoints = FHybridPoints;
			// An unknown hash leaves the identifier's own value in place.
			if (FHashAlgorithm != SBConstants.__Global.SB_ALGORITHM_UNKNOWN)
				EC.HashAlgorithm = FHashAlgorithm;
			// A named curve is preferred. With neither an OID nor an explicit curve, the
			// identifier's curve is left as it is.
			if (FCurveOID.Length > 0)
			{
				EC.Curve = FCurveOID;
				EC.SpecifiedCurve = false;
			}
			else if (FCurve.IsExplicit)
			{
				EC.SpecifiedCurve = true;
				EC.FieldType = FieldType;
				// Each domain getter below goes through ExplicitCurve, and Base is always written
				// uncompressed.
				EC.FieldID = FieldType == 0x6002 ? SBConstants.__Global.SB_OID_FLD_TYPE_F2M : SBConstants.__Global.SB_OID_FLD_TYPE_FP;
				EC.P = P;
				EC.M = M;
				EC.K1 = K1;
				EC.K2 = K2;
				EC.K3 = K3;
				EC.A = A;
				EC.B = B;
				EC.N = N;
				EC.H = H;
				EC.Seed = Seed;
				EC.Base = Base;
			}
		}

		public override void LoadPublic(byte[] Buffer, int StartIndex, int Count)
		{
			// BouncyCastle decodes any SEC 1 form using the explicit domain, while the .NET key
			// keeps FCurve, so a named curve stays named.
			Org.BouncyCastle.Math.EC.ECPoint Point = CreateCurve(ExplicitCurve()).DecodePoint(SBUtils.__Global.CloneBuffer(Buffer, StartIndex, Count)).Normalize();
			ECParameters Params = new ECParameters();
			Params.Curve = FCurve;
			Params.Q = new ECPoint { X = Point.AffineXCoord.GetEncoded(), Y = Point.AffineYCoord.GetEncoded() };
			SetKey(ECDsa.Create(Params), false);
		}

		public override void SavePublic(ref byte[] Buffer, int StartIndex, ref int Count)
		{
			ECPoint Q = FKey.ExportParameters(false).Q;
			Org.BouncyCastle.Math.EC.ECPoint Point = CreateCurve(ExplicitCurve()).CreatePoint(new BigInteger(1, Q.X), new BigInteger(1, Q.Y));
			// With hybrid set, the body is requested uncompressed even if compression is also set;
			// for an odd Y, the compressed prefix 3 then becomes 7.
			byte[] Encoded = Point.GetEncoded(FCompressPoints && !FHybridPoints);
			// A hybrid point is the uncompressed one under the compressed prefix plus 4 (X9.62).
			if (FHybridPoints)
				Encoded[0] = (byte)(Point.GetEncoded(true)[0] + 4);
			WriteBuffer(Encoded, ref Buffer, StartIndex, ref Count);
		}

		public override void LoadSecret(byte[] Buffer, int StartIndex, int Count)
		{
			ECDsa Key = ECDsa.Create();
			Key.ImportECPrivateKey(new ReadOnlySpan<byte>(Buffer, StartIndex, Count), out _);
			// The curve comes from the imported key and may be named or explicit. A failed import
			// leaves every field unchanged.
			FCurve = Key.ExportParameters(false).Curve;
			FCurveOID = SBUtils.__Global.EmptyBuffer;
			if (FCurve.IsNamed)
			{
				// The DER of a dotted OID starts with tag 6 and a one-octet length, and both are
				// cut: an 8-octet OID keeps its 8 content octets.
				byte[] OID = new Org.BouncyCastle.Asn1.DerObjectIdentifier(FCurve.Oid.Value).GetEncoded();
				FCurveOID = SBUtils.__Global.CloneBuffer(OID, 2, OID.Length - 2);
			}
			SetKey(Key, true);
		}

		public override void SaveSecret(ref byte[] Buffer, int StartIndex, ref int Count)
		{
			WriteBuffer(SecretKey ? FKey.ExportECPrivateKey() : SBUtils.__Global.EmptyBuffer, ref Buffer, StartIndex, ref Count);
		}

		public override TElPublicKeyMaterial Clone()
		{
			TElECKeyMaterial Result = new TElECKeyMaterial(FCryptoProvider);
			Result.FCurve = FCurve;
			Result.FCurveOID = FCurveOID;
			Result.FHashAlgorithm = FHashAlgorithm;
			Result.FCompressPoints = FCompressPoints;
			Result.FHybridPoints = FHybridPoints;
			if (FKey != null)
				Result.SetKey(ECDsa.Create(FKey.ExportParameters(FSecretKey)), FSecretKey);
			return Result;
		}

		// The curve with its domain values, also for a named curve.
		private ECCurve ExplicitCurve()
		{
			// A named curve's values come from the current key or, if there is none, from a
			// temporary key made and disposed on each call.
			if (FCurve.IsExplicit)
				return FCurve;
			if (FKey != null)
				return FKey.ExportExplicitParameters(false).Curve;
			using (ECDsa Key = ECDsa.Create(FCurve))
				return Key.ExportExplicitParameters(false).Curve;
		}

		private static Org.BouncyCastle.Math.EC.ECCurve CreateCurve(ECCurve Curve)
		{
			BigInteger Order = new BigInteger(1, Curve.Order);
			BigInteger Cofactor = new BigInteger(1, Curve.Cofactor);
			if (Curve.IsPrime)
				return new Org.BouncyCastle.Math.EC.FpCurve(new BigInteger(1, Curve.Prime), new BigInteger(1, Curve.A), new BigInteger(1, Curve.B), Order, Cofactor);
			int[] Terms = PolynomialTerms(Curve.Polynomial);
			return new Org.BouncyCastle.Math.EC.F2mCurve(Terms[0], Terms[1], Terms[2], Terms[3], new BigInteger(1, Curve.A), new BigInteger(1, Curve.B), Order, Cofactor);
		}

		private static byte[] Polynomial(int M, int K1, int K2, int K3)
		{
			// Builds a bit mask of the polynomial, most significant octet first: M = 163, K1 = 3,
			// K2 = 6, K3 = 7 gives 21 octets, the first 0x08 and the last 0xC9.
			byte[] Result = new byte[M / 8 + 1];
			foreach (int Bit in new int[] { M, K1, K2, K3, 0 })
				Result[Result.Length - 1 - Bit / 8] |= (byte)(1 << (Bit % 8));
			return Result;
		}

		// M, K1, K2, K3 of a binary field polynomial; K2 and K3 are 0 for a trinomial.
		private static int[] PolynomialTerms(byte[] Polynomial)
		{
			List<int> Bits = new List<int>();
			// Bits are collected from the top down to 1, skipping the constant term. The mask
			// above gives 163, 7, 6, 3, returned as M, K1 = 3, K2 = 6, K3 = 7.
			for (int I = Polynomial.Length * 8 - 1; I > 0; I--)
				if (((Polynomial[Polynomial.Length - 1 - I / 8] >> (I % 8)) & 1) != 0)
					Bits.Add(I);
			return Bits.Count == 2 ? new int[] { Bits[0], Bits[1], 0, 0 } : new int[] { Bits[0], Bits[3], Bits[2], Bits[1] };
		}

		public byte[] CurveOID
		{
			get { return FCurveOID; }
			set
			{
				// The existing key is not touched and keeps its own curve.
				FCurveOID = SBUtils.__Global.CloneBuffer(value);
				FCurve = ECCurve.CreateFromValue(SBUtils.__Global.OIDToStr(FCurveOID));
			}
		}

		public override bool SecretKey
		{
			get { return FKey != null && FSecretKey; }
		}

		// .NET refuses a private key that does not match its public point on import.
		public override bool Valid
		{
			get { return FKey != null; }
		}

		public override int Bits
		{
			get { return FKey != null ? FKey.KeySize : 0; }
		}

		public int FieldType
		{
			get { return ExplicitCurve().IsCharacteristic2 ? 0x6002 : 0x6001; }
		}

		public int M
		{
			get { return ExplicitCurve().IsCharacteristic2 ? PolynomialTerms(ExplicitCurve().Polynomial)[0] : 0; }
		}

		public int K1
		{
			get { return ExplicitCurve().IsCharacteristic2 ? PolynomialTerms(ExplicitCurve().Polynomial)[1] : 0; }
		}

		public int K2
		{
			get { return ExplicitCurve().IsCharacteristic2 ? PolynomialTerms(ExplicitCurve().Polynomial)[2] : 0; }
		}

		public int K3
		{
			get { return ExplicitCurve().IsCharacteristic2 ? PolynomialTerms(ExplicitCurve().Polynomial)[3] : 0; }
		}

		public int H
		{
			get { return new BigInteger(1, ExplicitCurve().Cofactor).IntValue; }
		}

		public int HashAlgorithm
		{
			get { return FHashAlgorithm; }
		}

		public byte[] P
		{
			get { return ExplicitCurve().IsPrime ? ExplicitCurve().Prime : SBUtils.__Global.EmptyBuffer; }
		}

		public byte[] A
		{
			get { return ExplicitCurve().A; }
		}

		public byte[] B
		{
			get { return ExplicitCurve().B; }
		}

		public byte[] N
		{
			get { return ExplicitCurve().Order; }
		}

		public byte[] Seed
		{
			get { return ExplicitCurve().Seed ?? SBUtils.__Global.EmptyBuffer; }
		}

		public byte[] Base
		{
			get
			{
				ECPoint G = ExplicitCurve().G;
				byte[] Result = new byte[1 + G.X.Length + G.Y.Length];
				Result[0] = 4;
				SBUtils.__Global.Move(G.X, 0, Result, 1, G.X.Length);
				SBUtils.__Global.Move(G.Y, 0, Result, 1 + G.X.Length, G.Y.Length);
				return Result;
			}
		}

		/// <summary>
		/// The hash whose size suits the order of the curve (SEC 1, 4.1.3).
		/// </summary>
		public int RecommendedHashAlgorithm
		{
			get
			{
				// For example, a 256-bit order gives SHA-256, a 163-bit one SHA-224 and a 521-bit
				// one SHA-512.
				int OrderBits = new BigInteger(1, ExplicitCurve().Order).BitLength;
				if (OrderBits <= 160)
					return SBConstants.__Global.SB_ALGORITHM_DGST_SHA1;
				if (OrderBits <= 224)
					return SBConstants.__Global.SB_ALGORITHM_DGST_SHA224;
				if (OrderBits <= 256)
					return SBConstants.__Global.SB_ALGORITHM_DGST_SHA256;
				if (OrderBits <= 384)
					return SBConstants.__Global.SB_ALGORITHM_DGST_SHA384;
				return SBConstants.__Global.SB_ALGORITHM_DGST_SHA512;
			}
		}
	}
}
