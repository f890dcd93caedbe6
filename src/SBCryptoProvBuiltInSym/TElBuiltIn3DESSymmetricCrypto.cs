/*
 * Provides the raw 3DES block transform for TElBuiltInSymmetricCrypto, which does the CBC chaining
 * and padding around it. Each call runs .NET TripleDES in ECB without padding, so each block in
 * gives one block out. The nested MetaClass is what the provider registers: it answers ID and OID
 * lookups, reports lengths 24 and 8, and creates instances.
 */
using System;
using System.Security.Cryptography;

namespace SBCryptoProvBuiltInSym
{
	/// <summary>
	/// DES-EDE3 (NIST SP 800-67): 24-byte key, 8-byte block.
	/// </summary>
	public class TElBuiltIn3DESSymmetricCrypto : TElBuiltInSymmetricCrypto
	{
		private TripleDES FCipher;

		public TElBuiltIn3DESSymmetricCrypto(TSBBuiltInSymmetricCryptoMode Mode) : base(Mode)
		{
			FKeySize = 24;
			FBlockSize = 8;
		}

		protected override void SetKeyMaterial(SBCryptoProv.TElCustomCryptoKey Material)
		{
			FKeyMaterial = Material;
			// The TripleDES object is made on the first key and reused, and each new key replaces
			// the old one. The .NET Key setter accepts 16- or 24-byte keys and throws on other
			// lengths.
			if (FCipher == null)
				FCipher = TripleDES.Create();
			FCipher.Key = Material.Value;
		}

		protected override void EncryptBlock(byte[] Buffer, int Index, ref byte[] OutBuffer, int OutIndex, int Size)
		{
			// Size must be whole 8-byte blocks, as ECB without padding requires; the base class
			// passes one block at a time.
			FCipher.EncryptEcb(new ReadOnlySpan<byte>(Buffer, Index, Size), new Span<byte>(OutBuffer, OutIndex, Size), PaddingMode.None);
		}

		protected override void DecryptBlock(byte[] Buffer, int Index, ref byte[] OutBuffer, int OutIndex, int Size)
		{
			FCipher.DecryptEcb(new ReadOnlySpan<byte>(Buffer, Index, Size), new Span<byte>(OutBuffer, OutIndex, Size), PaddingMode.None);
		}

		public override TElBuiltInSymmetricCrypto.MetaClass GetMetaClass()
		{
			return TElBuiltIn3DESSymmetricCrypto.MetaClass.instance;
		}

		public new class MetaClass : TElBuiltInSymmetricCrypto.MetaClass
		{
			internal static readonly new TElBuiltIn3DESSymmetricCrypto.MetaClass instance = new TElBuiltIn3DESSymmetricCrypto.MetaClass();

			protected internal MetaClass() : base()
			{
			}

			public override object @new(TSBBuiltInSymmetricCryptoMode Mode)
			{
				return new TElBuiltIn3DESSymmetricCrypto(Mode);
			}

			protected internal override void GetDefaultKeyAndBlockLengths(byte[] OID, ref int KeyLen, ref int BlockLen)
			{
				KeyLen = 24;
				BlockLen = 8;
			}

			protected internal override void GetDefaultKeyAndBlockLengths(int AlgID, ref int KeyLen, ref int BlockLen)
			{
				KeyLen = 24;
				BlockLen = 8;
			}

			protected internal override bool IsAlgorithmSupported(byte[] AlgOID)
			{
				return SBUtils.__Global.CompareContent(AlgOID, SBConstants.__Global.SB_OID_DES_EDE3_CBC);
			}

			protected internal override bool IsAlgorithmSupported(int AlgID)
			{
				return AlgID == 28675;
			}
		}
	}
}
