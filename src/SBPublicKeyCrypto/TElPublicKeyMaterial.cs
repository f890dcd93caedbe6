using System;
using SBASN1Tree;
using SBAlgorithmIdentifier;
using SBCryptoProv;

namespace SBPublicKeyCrypto
{
	/// <summary>
	/// A public key with or without its private part. Save methods follow the two-call rule:
	/// a null or short buffer gets the needed size back and nothing is written.
	/// </summary>
	public abstract class TElPublicKeyMaterial : IDisposable
	{
		protected TElCustomCryptoProvider FCryptoProvider;

		protected TElPublicKeyMaterial(TElCustomCryptoProvider CryptoProvider)
		{
			FCryptoProvider = CryptoProvider;
		}

		public abstract void Generate(int Bits);

		public virtual void LoadParameters(TElAlgorithmIdentifier AlgorithmIdentifier)
		{
		}

		public virtual void SaveParameters(TElAlgorithmIdentifier AlgorithmIdentifier)
		{
		}

		public abstract void LoadPublic(byte[] Buffer, int StartIndex, int Count);

		public abstract void SavePublic(ref byte[] Buffer, int StartIndex, ref int Count);

		public abstract void LoadSecret(byte[] Buffer, int StartIndex, int Count);

		public abstract void SaveSecret(ref byte[] Buffer, int StartIndex, ref int Count);

		public abstract TElPublicKeyMaterial Clone();

		public abstract bool SecretKey { get; }

		public abstract bool Valid { get; }

		public abstract int Bits { get; }

		public bool Exportable
		{
			get { return true; }
		}

		public virtual MetaClass GetMetaClass()
		{
			return MetaClass.Instance;
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		protected virtual void Dispose(bool Disposing)
		{
		}

		internal static bool WriteBuffer(byte[] Data, ref byte[] Buffer, int StartIndex, ref int Count)
		{
			if (Buffer == null || Count < Data.Length)
			{
				Count = Data.Length;
				return false;
			}
			SBUtils.__Global.Move(Data, 0, Buffer, StartIndex, Data.Length);
			Count = Data.Length;
			return true;
		}

		internal static Org.BouncyCastle.Math.BigInteger ToBigInteger(byte[] Value)
		{
			return new Org.BouncyCastle.Math.BigInteger(1, Value);
		}

		// Left-pads an unsigned number to Length bytes, as the .NET key parameter structures want.
		internal static byte[] Pad(byte[] Value, int Length)
		{
			if (Value == null || Value.Length >= Length)
				return Value;
			byte[] Result = new byte[Length];
			SBUtils.__Global.Move(Value, 0, Result, Length - Value.Length, Value.Length);
			return Result;
		}

		internal static byte[] Unsigned(TElASN1CustomTag Tag)
		{
			if (Tag == null || !Tag.CheckType(SBASN1.__Global.SB_ASN1_INTEGER, false))
				throw new EElPublicKeyCryptoError("Invalid key material");
			return ToBigInteger(((TElASN1SimpleTag)Tag).Content).ToByteArrayUnsigned();
		}

		// The tree holds no unmanaged resources, so parsed tags are left to the collector.
		internal static TElASN1CustomTag ReadElement(byte[] Buffer, int StartIndex, int Count)
		{
			TElASN1ConstrainedTag Tag = new TElASN1ConstrainedTag();
			if (!Tag.LoadFromBuffer(Buffer, StartIndex, Count) || Tag.Count != 1)
				throw new EElPublicKeyCryptoError("Invalid key material");
			return Tag.GetField(0);
		}

		// A SEQUENCE of exactly Number INTEGERs, read as unsigned numbers.
		internal static byte[][] ReadIntegers(TElASN1CustomTag Tag, int Number)
		{
			TElASN1ConstrainedTag Seq = Tag as TElASN1ConstrainedTag;
			if (Seq == null || !Seq.CheckType(SBASN1.__Global.SB_ASN1_SEQUENCE, true) || Seq.Count != Number)
				throw new EElPublicKeyCryptoError("Invalid key material");
			byte[][] Result = new byte[Number][];
			for (int I = 0; I < Number; I++)
				Result[I] = Unsigned(Seq.GetField(I));
			return Result;
		}

		internal static byte[] WriteIntegers(params byte[][] Values)
		{
			byte[][] Items = new byte[Values.Length][];
			for (int I = 0; I < Values.Length; I++)
				Items[I] = SBASN1.__Global.WriteInteger(Values[I], SBASN1.__Global.SB_ASN1_INTEGER);
			return SBASN1.__Global.WriteSequence(Items);
		}

		public class MetaClass
		{
			private static readonly MetaClass FInstance = new MetaClass();

			protected internal MetaClass()
			{
			}

			public static MetaClass Instance
			{
				get { return FInstance; }
			}

			// The provider's limit in bits; no provider means the built-in one.
			public int GetMaxPublicKeySize(TElCustomCryptoProvider CryptoProvider)
			{
				return (CryptoProvider ?? SBCryptoProvBuiltIn.__Global.BuiltInCryptoProvider()).Options.MaxPublicKeySize;
			}
		}
	}
}
