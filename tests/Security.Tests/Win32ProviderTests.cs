/*
 * Checks TElWin32CryptoProvider against .NET's own RSA: one 2048-bit key and a SHA-256 digest are
 * shared by all tests, the key is imported into the provider, and results are verified or compared
 * with the same .NET key. Signing and decrypting go through Init, Update and a Final that is
 * called twice: first without a buffer to learn the needed size, then with a buffer of that size.
 * Other tests cover key cloning and export, algorithm and operation support, the errors thrown for
 * operations the provider does not perform, and the native layout of CTL_CONTEXT.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using SBCryptoProv;
using SBCryptoProvWin32;
using SBRDN;
using Xunit;

namespace Security.Tests
{
	// Runs on the CryptoAPI stand-in of stubs/advapi32.
	public class Win32ProviderTests
	{
		static readonly RSA Rsa = RSA.Create(2048);
		static readonly byte[] Digest = SHA256.HashData(new byte[] { 1, 2, 3 });

		static TElCustomCryptoKey ImportKey(TElWin32CryptoProvider Prov)
		{
			TElCustomCryptoKey Key = Prov.CreateKey(29697, 0);
			// ExportRSAPrivateKey yields the PKCS#1 RSAPrivateKey DER, the form ImportSecret
			// receives here and the form ExportSecret must give back later.
			byte[] Der = Rsa.ExportRSAPrivateKey();
			Key.ImportSecret(Der, 0, Der.Length);
			return Key;
		}

		static TElRelativeDistinguishedName Props(bool InputIsHash, byte[] Scheme = null)
		{
			TElRelativeDistinguishedName Pars = new TElRelativeDistinguishedName();
			// The parameter set says whether input is already a hash, names SHA-256 as the hash,
			// and may add a padding scheme; PKCS#1 is used when no scheme is given.
			Pars.Add(SBCryptoProv.__Global.SB_CTXPROP_INPUT_IS_HASH, SBCryptoProvUtils.__Global.GetBufferFromBool(InputIsHash), 0);
			Pars.Add(SBCryptoProv.__Global.SB_CTXPROP_HASH_ALGORITHM, SBConstants.__Global.SB_OID_SHA256, 0);
			if (Scheme != null)
				Pars.Add(SBCryptoProv.__Global.SB_CTXPROP_ALGORITHM_SCHEME, Scheme, 0);
			return Pars;
		}

		static byte[] Sign(TElWin32CryptoProvider Prov, TElCustomCryptoKey Key, TElRelativeDistinguishedName Pars, byte[] Data, out int Probe)
		{
			TElCustomCryptoContext Ctx = Prov.SignInit(29697, Key, true, Pars);
			byte[] Out = new byte[1];
			int OutSize = 0;
			// Update is given a one-byte output buffer whose result is never read; the signature
			// comes only from Final.
			Prov.SignUpdate(Ctx, Data, 0, Data.Length, ref Out, 0, ref OutSize);
			byte[] Sig = null;
			int Size = 0;
			// The first Final has no buffer and reports the size it needs in Size, which the tests
			// check as the probe.
			Prov.SignFinal(Ctx, ref Sig, 0, ref Size);
			Probe = Size;
			Sig = new byte[Size];
			Prov.SignFinal(Ctx, ref Sig, 0, ref Size);
			Prov.ReleaseCryptoContext(ref Ctx);
			// The second Final may write fewer bytes than the probe asked for (16384 without
			// native sizing), so the result is trimmed to the reported size.
			return Sig.AsSpan(0, Size).ToArray();
		}

		static byte[] Decrypt(TElWin32CryptoProvider Prov, TElCustomCryptoKey Key, TElRelativeDistinguishedName Pars, byte[] Cipher, out int Probe)
		{
			TElCustomCryptoContext Ctx = Prov.DecryptInit(29697, 0, Key, Pars);
			byte[] Out = new byte[1];
			// Starting OutSize at -1 proves Update really writes it: decryption holds all output
			// back until Final, so it must set 0.
			int OutSize = -1;
			Prov.DecryptUpdate(Ctx, Cipher, 0, Cipher.Length, ref Out, 0, ref OutSize);
			Assert.Equal(0, OutSize);
			byte[] Plain = null;
			int Size = 0;
			Prov.DecryptFinal(Ctx, ref Plain, 0, ref Size);
			Probe = Size;
			Plain = new byte[Size];
			Prov.DecryptFinal(Ctx, ref Plain, 0, ref Size);
			Prov.ReleaseCryptoContext(ref Ctx);
			return Plain.AsSpan(0, Size).ToArray();
		}

		[Theory]
		[InlineData(false, 16384)]
		[InlineData(true, 256)]
		public void SignsDigestWithPkcs1(bool NativeSize, int ExpectedProbe)
		{
			TElWin32CryptoProvider Prov = new TElWin32CryptoProvider();
			// Without native size calculation the size probe returns 16384; with it, the key's
			// 256-byte signature length.
			Prov.NativeSizeCalculation = NativeSize;
			TElCustomCryptoKey Key = ImportKey(Prov);
			byte[] Sig = Sign(Prov, Key, Props(true), Digest, out int Probe);
			Assert.Equal(ExpectedProbe, Probe);
			Assert.True(Rsa.VerifyHash(Digest, Sig, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
			Prov.ReleaseKey(ref Key);
			// ReleaseKey frees the key and clears the caller's reference.
			Assert.Null(Key);
		}

		[Fact]
		public void SignsDataHashedByAnotherProvider()
		{
			TElWin32CryptoProvider Prov = new TElWin32CryptoProvider();
			TElCustomCryptoKey Key = ImportKey(Prov);
			byte[] Data = { 1, 2, 3 };
			// The raw data goes in with InputIsHash false, so the signature must verify over the
			// data itself, hashed along the way with SHA-256.
			byte[] Sig = Sign(Prov, Key, Props(false), Data, out _);
			Assert.True(Rsa.VerifyData(Data, Sig, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
		}

		[Fact]
		public void DecryptsPkcs1()
		{
			TElWin32CryptoProvider Prov = new TElWin32CryptoProvider();
			TElCustomCryptoKey Key = ImportKey(Prov);
			byte[] Data = { 5, 6, 7, 8 };
			byte[] Plain = Decrypt(Prov, Key, null, Rsa.Encrypt(Data, RSAEncryptionPadding.Pkcs1), out int Probe);
			Assert.Equal(256, Probe);
			Assert.Equal(Data, Plain);
		}

		[Fact]
		public void DecryptFailsOnBadInputAndShortBuffer()
		{
			TElWin32CryptoProvider Prov = new TElWin32CryptoProvider();
			TElCustomCryptoKey Key = ImportKey(Prov);
			// Ten zero bytes are not a valid ciphertext for this key, so Final throws rather than
			// returning garbage.
			Assert.Throws<EElWin32CryptoProviderError>(() => Decrypt(Prov, Key, null, new byte[10], out _));
			TElCustomCryptoContext Ctx = Prov.DecryptInit(29697, 0, Key);
			byte[] Cipher = Rsa.Encrypt(new byte[] { 1 }, RSAEncryptionPadding.Pkcs1);
			byte[] Out = new byte[1];
			int OutSize = 0;
			Prov.DecryptUpdate(Ctx, Cipher, 0, Cipher.Length, ref Out, 0, ref OutSize);
			byte[] Small = new byte[16];
			int Size = 16;
			// The 16-byte buffer is smaller than the size Final requires, even though the
			// plaintext is one byte.
			Assert.Throws<EElWin32CryptoProviderError>(() => Prov.DecryptFinal(Ctx, ref Small, 0, ref Size));
		}

		[Fact]
		public void OaepAndPssRunInAnotherProvider()
		{
			TElWin32CryptoProvider Prov = new TElWin32CryptoProvider();
			TElCustomCryptoKey Key = ImportKey(Prov);
			byte[] Data = { 9, 8, 7 };
			byte[] Plain = Decrypt(Prov, Key, Props(false, SBCryptoProvWin32.__Global.SB_ALGSCHEME_OAEP),
				Rsa.Encrypt(Data, RSAEncryptionPadding.OaepSHA256), out int Probe);
			// With OAEP the size probe is 257, one more than for PKCS#1 decryption with the same
			// key.
			Assert.Equal(257, Probe);
			Assert.Equal(Data, Plain);
			byte[] Sig = Sign(Prov, Key, Props(true, SBCryptoProvWin32.__Global.SB_ALGSCHEME_PSS), Digest, out _);
			Assert.True(Rsa.VerifyHash(Digest, Sig, HashAlgorithmName.SHA256, RSASignaturePadding.Pss));
		}

		[Fact]
		public void KeysExportAndCloneOnlyFromThisProvider()
		{
			TElWin32CryptoProvider Prov = new TElWin32CryptoProvider();
			TElCustomCryptoKey Empty = Prov.CreateKey(29697, 0);
			// An empty key supports none of operation 4, while the imported key supports operation
			// 2.
			Assert.False(Prov.IsOperationSupported(4, 29697, 0, Empty, null));
			TElCustomCryptoKey Key = ImportKey(Prov);
			Assert.True(Prov.IsOperationSupported(2, 29697, 0, Key, null));
			TElCustomCryptoKey Clone = Prov.CloneKey(Key);
			byte[] Der = null;
			int Size = 0;
			Clone.ExportSecret(ref Der, 0, ref Size);
			Der = new byte[Size];
			Clone.ExportSecret(ref Der, 0, ref Size);
			Assert.Equal(Rsa.ExportRSAPrivateKey(), Der);
			// A key is tied to the provider that made it: another instance refuses to clone it.
			Assert.Throws<EElWin32CryptoProviderError>(() => new TElWin32CryptoProvider().CloneKey(Key));
		}

		[Fact]
		public void KeyFromOidIsRsa()
		{
			TElWin32CryptoProvider Prov = new TElWin32CryptoProvider();
			TElCustomCryptoKey Key = Prov.CreateKey(SBConstants.__Global.SB_OID_RSAENCRYPTION, null);
			// Creating a key from the RSA encryption OID gives the same algorithm value ImportKey
			// passes directly; a hash OID is rejected.
			Assert.Equal(29697, ((TElWin32CryptoKey)Key).FAlgorithm);
			Assert.Throws<EElWin32CryptoProviderError>(() => Prov.CreateKey(SBConstants.__Global.SB_OID_SHA1, null));
		}

		[Theory]
		[InlineData(29697, true)]
		[InlineData(29698, true)]
		[InlineData(28929, false)]
		public void SupportsOnlyRsaAndDsa(int Algorithm, bool Supported)
		{
			TElWin32CryptoProvider Prov = new TElWin32CryptoProvider();
			Assert.Equal(Supported, Prov.IsAlgorithmSupported(Algorithm, 0));
			if (Supported)
				Assert.Equal(3, Prov.GetAlgorithmClass(Algorithm));
		}

		[Fact]
		public void DefaultInstanceIsShared()
		{
			TElWin32CryptoProvider Prov = new TElWin32CryptoProvider();
			// GetDefaultInstance returns one shared object, not a new provider per call.
			Assert.Same(Prov.GetDefaultInstance(), Prov.GetDefaultInstance());
		}

		[Fact]
		public void UnsupportedOperationsThrow()
		{
			TElWin32CryptoProvider Prov = new TElWin32CryptoProvider();
			TElCustomCryptoKey Key = ImportKey(Prov);
			byte[] Buf = new byte[4];
			// Encryption, verification, hashing, random generation, key storage and deletion all
			// throw, as do SignInit with false as its third argument and DecryptInit with a key
			// from another instance.
			Action[] Calls =
			{
				() => Prov.EncryptInit(29697, 0, Key),
				() => Prov.VerifyInit(29697, Key, Buf, 0, 4),
				() => Prov.HashInit(28929, null),
				() => Prov.RandomGenerate(ref Buf, 0, 4),
				() => Prov.CreateKeyStorage(false),
				() => Prov.DeleteKey(ref Key),
				() => Prov.SignInit(29697, Key, false),
				() => Prov.DecryptInit(29697, 0, new TElWin32CryptoProvider().CreateKey(29697, 0)),
			};
			foreach (Action Call in Calls)
				Assert.Throws<EElWin32CryptoProviderError>(Call);
		}

		[Fact]
		public void CtlContextMarshalsWithCryptoApiLayout()
		{
			// CryptoAPI's CTL_CONTEXT: four DWORDs and four pointers, each in a pointer-sized slot.
			IntPtr Native = Marshal.AllocHGlobal(8 * IntPtr.Size);
			// Slot i holds i + 1, so each field read reveals which slot it came from.
			for (int i = 0; i < 8; i++)
				Marshal.WriteIntPtr(Native, i * IntPtr.Size, (IntPtr)(i + 1));
			SBWinCrypt.CTL_CONTEXT Ctl = Marshal.PtrToStructure<SBWinCrypt.CTL_CONTEXT>(Native);
			// PtrToStructure has already copied the fields into Ctl, so the native block can be
			// freed before the checks.
			Marshal.FreeHGlobal(Native);
			// hCertStore is read from slot 5 (value 5), after the four DWORD slots, and
			// cbCtlContent from the last slot (value 8).
			Assert.Equal((IntPtr)5, Ctl.hCertStore);
			Assert.Equal(8u, Ctl.cbCtlContent);
		}
	}
}
