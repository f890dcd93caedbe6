/*
 * A pass-through symmetric cipher: encryption and decryption copy input bytes to the output
 * unchanged. Its key size is 0 and its block size is 1. Each constructor forwards only the mode
 * and ignores any algorithm ID or OID argument. The nested MetaClass is a singleton built by its
 * static constructor. It serves as a factory and reports the algorithm's properties: it accepts
 * only SB_OID_IDENTITY or one numeric ID, gives 0 for default key and block lengths, and says the
 * cipher is a stream cipher. The outer class's static protected helpers forward to that singleton.
 */
namespace SBCryptoProvBuiltInSym
{
	
	public class TElBuiltInIdentitySymmetricCrypto : TElBuiltInSymmetricCrypto
	{
		/// <summary>
		/// The key is stored as given; no key schedule is derived because the block methods never
		/// read it.
		/// </summary>
		protected override void  SetKeyMaterial(SBCryptoProv.TElCustomCryptoKey Material)
		{
			FKeyMaterial = Material;
		}
		
		/// <summary>
		/// Copies Size bytes from Buffer at Index to OutBuffer at OutIndex. DecryptBlock does the
		/// same, so a round trip returns the input.
		/// </summary>
		protected override void  EncryptBlock(byte[] Buffer, int Index, ref byte[] OutBuffer, int OutIndex, int Size)
		{
			SBUtils.__Global.Move(Buffer, Index, OutBuffer, OutIndex, Size);
		}
		
		protected override void  DecryptBlock(byte[] Buffer, int Index, ref byte[] OutBuffer, int OutIndex, int Size)
		{
			SBUtils.__Global.Move(Buffer, Index, OutBuffer, OutIndex, Size);
		}
		
		public TElBuiltInIdentitySymmetricCrypto(int AlgID, [System.Runtime.InteropServices.DefaultParameterValue(TSBBuiltInSymmetricCryptoMode.cmDefault)] TSBBuiltInSymmetricCryptoMode Mode) : base(Mode)
		{
			FKeySize = 0;
			// A key size of 0 and a block size of 1 describe a byte-wise transform that uses no
			// key.
			FBlockSize = 1;
		}
		
		public TElBuiltInIdentitySymmetricCrypto(byte[] AlgOID, [System.Runtime.InteropServices.DefaultParameterValue(TSBBuiltInSymmetricCryptoMode.cmDefault)] TSBBuiltInSymmetricCryptoMode Mode) : base(Mode)
		{
			FKeySize = 0;
			FBlockSize = 1;
		}
		
		public TElBuiltInIdentitySymmetricCrypto([System.Runtime.InteropServices.DefaultParameterValue(TSBBuiltInSymmetricCryptoMode.cmDefault)] TSBBuiltInSymmetricCryptoMode Mode) : base(Mode)
		{
			FKeySize = 0;
			FBlockSize = 1;
		}
		
		/// <summary>
		/// There is no per-operation state to prepare, since the block methods only copy.
		/// </summary>
		public override void  InitializeEncryption()
		{
		}
		
		public override void  InitializeDecryption()
		{
		}
		
		public override TElBuiltInSymmetricCrypto.MetaClass GetMetaClass()
		{
			return TElBuiltInIdentitySymmetricCrypto.MetaClass.instance;
		}
		
		protected static void  GetDefaultKeyAndBlockLengths(byte[] OID, ref int KeyLen, ref int BlockLen)
		{
			TElBuiltInIdentitySymmetricCrypto.MetaClass.instance.GetDefaultKeyAndBlockLengths(OID, ref KeyLen, ref BlockLen);
		}
		
		protected static void  GetDefaultKeyAndBlockLengths(int AlgID, ref int KeyLen, ref int BlockLen)
		{
			TElBuiltInIdentitySymmetricCrypto.MetaClass.instance.GetDefaultKeyAndBlockLengths(AlgID, ref KeyLen, ref BlockLen);
		}
		
		protected static bool IsAlgorithmSupported(byte[] AlgOID)
		{
			return TElBuiltInIdentitySymmetricCrypto.MetaClass.instance.IsAlgorithmSupported(AlgOID);
		}
		
		protected static bool IsAlgorithmSupported(int AlgID)
		{
			return TElBuiltInIdentitySymmetricCrypto.MetaClass.instance.IsAlgorithmSupported(AlgID);
		}
		
		protected static bool GetIsStreamCipher()
		{
			return TElBuiltInIdentitySymmetricCrypto.MetaClass.instance.GetIsStreamCipher();
		}
		
		
		public class MetaClass : TElBuiltInSymmetricCrypto.MetaClass
		{
			/// <summary>
			/// The new modifier hides the base class field of the same name, so Instance returns
			/// this derived metaclass.
			/// </summary>
			internal static readonly new TElBuiltInIdentitySymmetricCrypto.MetaClass instance;
			
			
			protected internal MetaClass() : base()
			{
			}
			
			public static TElBuiltInIdentitySymmetricCrypto.MetaClass Instance
			{
				get
				{
					return instance;
				}
				
			}
			
			static MetaClass()
			{
				instance = new TElBuiltInIdentitySymmetricCrypto.MetaClass();
			}
			
			public override System.Type ActualType
			{
				get
				{
					return typeof(TElBuiltInIdentitySymmetricCrypto);
				}
				
			}
			
			/// <summary>
			/// Factory overloads; each builds an instance with the given mode. The OID and ID
			/// variants go through constructors that ignore those values.
			/// </summary>
			public override object @new([System.Runtime.InteropServices.DefaultParameterValue(TSBBuiltInSymmetricCryptoMode.cmDefault)] TSBBuiltInSymmetricCryptoMode Mode)
			{
				return new TElBuiltInIdentitySymmetricCrypto(Mode);
			}
			
			public override object @new(byte[] AlgOID, [System.Runtime.InteropServices.DefaultParameterValue(TSBBuiltInSymmetricCryptoMode.cmDefault)] TSBBuiltInSymmetricCryptoMode Mode)
			{
				return new TElBuiltInIdentitySymmetricCrypto(AlgOID, Mode);
			}
			
			public override object @new(int AlgID, [System.Runtime.InteropServices.DefaultParameterValue(TSBBuiltInSymmetricCryptoMode.cmDefault)] TSBBuiltInSymmetricCryptoMode Mode)
			{
				return new TElBuiltInIdentitySymmetricCrypto(AlgID, Mode);
			}
			
			protected internal override void  GetDefaultKeyAndBlockLengths(byte[] OID, ref int KeyLen, ref int BlockLen)
			{
				// Both lengths are reported as 0 for any OID here, and for any ID in the next
				// overload.
				KeyLen = 0;
				BlockLen = 0;
			}
			
			protected internal override void  GetDefaultKeyAndBlockLengths(int AlgID, ref int KeyLen, ref int BlockLen)
			{
				KeyLen = 0;
				BlockLen = 0;
			}
			
			protected internal override bool IsAlgorithmSupported(byte[] AlgOID)
			{
				bool Result = false;
				
				// Compares by byte content with SB_OID_IDENTITY, so only that OID is accepted.
				Result = SBUtils.__Global.CompareContent(AlgOID, SBConstants.__Global.SB_OID_IDENTITY);
				return Result;
			}
			
			protected internal override bool IsAlgorithmSupported(int AlgID)
			{
				bool Result = false;
				
				Result = AlgID == 28682;
				return Result;
			}
			
			/// <summary>
			/// Always returns true, so callers that query it treat this transform as a stream
			/// cipher.
			/// </summary>
			protected internal override bool GetIsStreamCipher()
			{
				bool Result = false;
				
				Result = true;
				return Result;
			}
		}
	}
}
