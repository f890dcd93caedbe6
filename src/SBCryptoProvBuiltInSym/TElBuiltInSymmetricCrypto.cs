/*
 * Gives the built-in symmetric ciphers their shared decryption logic: a subclass supplies the
 * block transform and lengths, while this class keeps the chaining vector and the input left
 * between calls. A cipher is used by setting KeyMaterial and Padding, calling
 * InitializeDecryption, then calling Decrypt any number of times and FinalizeDecryption once.
 * Class-level answers come from the nested MetaClass, which the provider queries before creating
 * an instance with @new.
 */
namespace SBCryptoProvBuiltInSym
{
	/// <summary>
	/// Chains the subclass's block transform in CBC mode, in FBlockSize blocks, and strips
	/// PKCS#5 padding. A stream cipher's data goes through unchained and unpadded.
	/// </summary>
	public abstract class TElBuiltInSymmetricCrypto
	{
		protected TSBBuiltInSymmetricCryptoMode FMode;
		protected int FKeySize;
		protected int FBlockSize;
		protected SBCryptoProv.TElCustomCryptoKey FKeyMaterial;
		protected SBSymmetricCrypto.TSBSymmetricCipherPadding FPadding;
		/// <summary>
		/// The CBC chaining value: the IV at first, then the last ciphertext block used.
		/// </summary>
		private byte[] FVector;
		/// <summary>
		/// Input not yet decrypted: a partial block, or with PKCS#5 the held-back last block.
		/// </summary>
		private byte[] FTail;

		protected TElBuiltInSymmetricCrypto(TSBBuiltInSymmetricCryptoMode Mode)
		{
			FMode = Mode;
		}

		public SBCryptoProv.TElCustomCryptoKey KeyMaterial
		{
			get { return FKeyMaterial; }
			set { SetKeyMaterial(value); }
		}

		public SBSymmetricCrypto.TSBSymmetricCipherPadding Padding
		{
			get { return FPadding; }
			set { FPadding = value; }
		}

		protected virtual void SetKeyMaterial(SBCryptoProv.TElCustomCryptoKey Material)
		{
			FKeyMaterial = Material;
		}

		protected abstract void EncryptBlock(byte[] Buffer, int Index, ref byte[] OutBuffer, int OutIndex, int Size);

		protected abstract void DecryptBlock(byte[] Buffer, int Index, ref byte[] OutBuffer, int OutIndex, int Size);

		public virtual void InitializeEncryption()
		{
			Reset();
		}

		public virtual void InitializeDecryption()
		{
			Reset();
		}

		private void Reset()
		{
			// The vector is always FBlockSize bytes: a longer IV is cut and a shorter or missing
			// one leaves zeros, so a 16-byte IV gives 3DES its first 8 bytes.
			byte[] IV = (FKeyMaterial != null) ? FKeyMaterial.IV : null;
			FVector = new byte[FBlockSize];
			SBUtils.__Global.Move(IV, 0, FVector, 0, SBUtils.__Global.Min((IV != null) ? IV.Length : 0, FBlockSize));
			FTail = SBUtils.__Global.EmptyBuffer;
		}

		public virtual TElBuiltInSymmetricCrypto.MetaClass GetMetaClass()
		{
			return TElBuiltInSymmetricCrypto.MetaClass.instance;
		}

		private bool IsStream
		{
			get { return GetMetaClass().GetIsStreamCipher(); }
		}

		/// <summary>
		/// Returns false with OutSize set to the size needed when OutBuffer is null or OutSize is
		/// too small; nothing is consumed then.
		/// </summary>
		public bool Decrypt(byte[] InBuffer, int InIndex, int InSize, ref byte[] OutBuffer, int OutIndex, ref int OutSize)
		{
			if (IsStream)
			{
				if (OutBuffer == null || OutSize < InSize)
				{
					OutSize = InSize;
					return false;
				}
				DecryptBlock(InBuffer, InIndex, ref OutBuffer, OutIndex, InSize);
				OutSize = InSize;
				return true;
			}
			// Non-stream subclasses must set a nonzero FBlockSize for this modulo. With 8-byte
			// blocks, 3 tail bytes plus 21 new ones give Total and Count of 24.
			int Total = FTail.Length + InSize;
			int Count = Total - Total % FBlockSize;
			// With padding the last whole block is held back for FinalizeDecryption to unpad.
			if (FPadding == SBSymmetricCrypto.TSBSymmetricCipherPadding.cpPKCS5 && Count == Total && Count > 0)
				Count -= FBlockSize;
			// With PKCS#5 that Count drops to 16, keeping the last block back. Returning here
			// leaves FTail and FVector untouched, so the same input can be sent again.
			if (OutBuffer == null || OutSize < Count)
			{
				OutSize = Count;
				return false;
			}
			byte[] Data = new byte[Total];
			SBUtils.__Global.Move(FTail, 0, Data, 0, FTail.Length);
			SBUtils.__Global.Move(InBuffer, InIndex, Data, FTail.Length, InSize);
			byte[] Block = new byte[FBlockSize];
			for (int i = 0; i < Count; i += FBlockSize)
			{
				DecryptBlock(Data, i, ref Block, 0, FBlockSize);
				for (int k = 0; k < FBlockSize; k++)
				{
					// CBC: the plaintext is the decrypted block XOR the previous ciphertext byte
					// at that position, which is read before this ciphertext byte replaces it.
					OutBuffer[OutIndex + i + k] = (byte)(Block[k] ^ FVector[k]);
					FVector[k] = Data[i + k];
				}
			}
			FTail = SBUtils.__Global.CloneBuffer(Data, Count, Total - Count);
			OutSize = Count;
			return true;
		}

		public bool FinalizeDecryption(ref byte[] OutBuffer, int OutIndex, ref int OutSize)
		{
			bool Padded = !IsStream && FPadding == SBSymmetricCrypto.TSBSymmetricCipherPadding.cpPKCS5;
			if (OutBuffer == null)
			{
				// One block is an upper bound, since PKCS#5 strips at least one byte.
				OutSize = Padded ? FBlockSize : 0;
				return false;
			}
			if (IsStream)
			{
				OutSize = 0;
				return true;
			}
			if (!Padded)
			{
				if (FTail.Length != 0)
					throw new SBCryptoProvBuiltIn.EElBuiltInCryptoProviderError("Invalid ciphertext length");
				OutSize = 0;
				return true;
			}
			// Decrypt holds back exactly one block whenever the total input so far was a nonzero
			// multiple of the block, so any other tail means a bad ciphertext length.
			if (FTail.Length != FBlockSize)
				throw new SBCryptoProvBuiltIn.EElBuiltInCryptoProviderError("Invalid symmetric cipher padding");
			byte[] Block = new byte[FBlockSize];
			DecryptBlock(FTail, 0, ref Block, 0, FBlockSize);
			for (int k = 0; k < FBlockSize; k++)
				Block[k] = (byte)(Block[k] ^ FVector[k]);
			// The last byte p must be 1..FBlockSize and the last p bytes must all equal p. With
			// 8-byte blocks ending 03 03 03, 5 bytes come out; a block of eight 08 bytes gives
			// none.
			int Pad = Block[FBlockSize - 1];
			if (Pad == 0 || Pad > FBlockSize)
				throw new SBCryptoProvBuiltIn.EElBuiltInCryptoProviderError("Invalid symmetric cipher padding");
			for (int k = FBlockSize - Pad; k < FBlockSize; k++)
				if (Block[k] != Pad)
					throw new SBCryptoProvBuiltIn.EElBuiltInCryptoProviderError("Invalid symmetric cipher padding");
			// A short buffer reports the needed size and keeps FTail, so the call can be repeated.
			if (OutSize < FBlockSize - Pad)
			{
				OutSize = FBlockSize - Pad;
				return false;
			}
			OutSize = FBlockSize - Pad;
			SBUtils.__Global.Move(Block, 0, OutBuffer, OutIndex, OutSize);
			FTail = SBUtils.__Global.EmptyBuffer;
			return true;
		}

		public class MetaClass
		{
			internal static readonly MetaClass instance = new MetaClass();

			protected internal MetaClass()
			{
			}

			public virtual System.Type ActualType
			{
				get { return typeof(TElBuiltInSymmetricCrypto); }
			}

			public virtual object @new(TSBBuiltInSymmetricCryptoMode Mode)
			{
				throw new SBCryptoProvBuiltIn.EElBuiltInCryptoProviderError("Cannot create an instance of an abstract class");
			}

			public virtual object @new(byte[] AlgOID, TSBBuiltInSymmetricCryptoMode Mode)
			{
				return @new(Mode);
			}

			public virtual object @new(int AlgID, TSBBuiltInSymmetricCryptoMode Mode)
			{
				return @new(Mode);
			}

			protected internal virtual void GetDefaultKeyAndBlockLengths(byte[] OID, ref int KeyLen, ref int BlockLen)
			{
				KeyLen = 0;
				BlockLen = 0;
			}

			protected internal virtual void GetDefaultKeyAndBlockLengths(int AlgID, ref int KeyLen, ref int BlockLen)
			{
				KeyLen = 0;
				BlockLen = 0;
			}

			protected internal virtual bool IsAlgorithmSupported(byte[] AlgOID)
			{
				return false;
			}

			protected internal virtual bool IsAlgorithmSupported(int AlgID)
			{
				return false;
			}

			/// <summary>
			/// True makes Decrypt and FinalizeDecryption skip chaining, buffering and padding for
			/// the subclass.
			/// </summary>
			protected internal virtual bool GetIsStreamCipher()
			{
				return false;
			}
		}
	}
}
