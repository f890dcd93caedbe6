using System;
using System.Security.Cryptography;
using System.Text;
using SBCryptoProv;
using SBSymmetricCrypto;
using Xunit;

namespace Security.Tests
{
	/// <summary>
	/// Checks ciphers, hashes, RC4 and built-in RSA against .NET and published test values.
	/// </summary>
	public class CryptoTests
	{
		/// <summary>
		/// The 24-byte key has three distinct 8-byte thirds.
		/// </summary>
		static readonly byte[] Key24 = Convert.FromHexString("0123456789ABCDEFFEDCBA987654321089ABCDEF01234567");
		static readonly byte[] IV8 = Convert.FromHexString("1122334455667788");

		static byte[] Bytes(string S) { return Encoding.ASCII.GetBytes(S); }

		/// <summary>
		/// ManagerSkipsTheKeysOwnProvider compares against this instance by reference.
		/// </summary>
		static TElCustomCryptoProvider BuiltIn { get { return SBCryptoProvBuiltIn.__Global.BuiltInCryptoProvider(); } }

		/// <summary>
		/// Out is sized to the ciphertext because unpadding only shrinks; the method returns the
		/// length actually written.
		/// </summary>
		static int Decrypt3DES(byte[] Cipher, TSBSymmetricCipherPadding Padding, out byte[] Out)
		{
			TElSymmetricKeyMaterial KeyMat = new TElSymmetricKeyMaterial(null);
			KeyMat.Key = Key24;
			KeyMat.IV = IV8;
			TEl3DESSymmetricCrypto Dec = new TEl3DESSymmetricCrypto(SBConstants.__Global.SB_OID_DES_EDE3_CBC, TSBSymmetricCryptoMode.cmDefault, null);
			Dec.KeyMaterial = KeyMat;
			Dec.Padding = Padding;
			Out = new byte[Cipher.Length];
			int OutSize = Cipher.Length;
			Dec.Decrypt(Cipher, 0, Cipher.Length, ref Out, 0, ref OutSize);
			return OutSize;
		}

		[Fact]
		public void FactoryLooksUpAlgorithms()
		{
			TElSymmetricCryptoFactory F = new TElSymmetricCryptoFactory();
			Assert.True(F.IsAlgorithmSupported(28675));
			Assert.True(F.IsAlgorithmSupported(28682));
			Assert.False(F.IsAlgorithmSupported(12345));
			Assert.True(F.IsAlgorithmSupported((byte[])SBConstants.__Global.SB_OID_DES_EDE3_CBC));
			Assert.NotNull(F.CreateInstance(28675));
			Assert.NotNull(F.CreateInstance((byte[])SBConstants.__Global.SB_OID_IDENTITY));
			Assert.Null(F.CreateInstance(12345));
			int KeyLen = -1, BlockLen = -1;
			F.GetDefaultKeyAndBlockLengths(28675, ref KeyLen, ref BlockLen);
			// The code and OID lookups must agree.
			Assert.Equal((24, 8), (KeyLen, BlockLen));
			F.GetDefaultKeyAndBlockLengths((byte[])SBConstants.__Global.SB_OID_DES_EDE3_CBC, ref KeyLen, ref BlockLen);
			Assert.Equal((24, 8), (KeyLen, BlockLen));
			F.GetDefaultKeyAndBlockLengths(28682, ref KeyLen, ref BlockLen);
			// Both values are overwritten with 0, not left at the previous 24 and 8.
			Assert.Equal((0, 0), (KeyLen, BlockLen));
			F.GetDefaultKeyAndBlockLengths((byte[])SBConstants.__Global.SB_OID_IDENTITY, ref KeyLen, ref BlockLen);
			Assert.Equal((0, 0), (KeyLen, BlockLen));
		}

		[Theory]
		[InlineData(TSBSymmetricCipherPadding.cpPKCS5, 13)]
		[InlineData(TSBSymmetricCipherPadding.cpNone, 16)]
		public void TripleDESDecryptsDotNetCiphertext(TSBSymmetricCipherPadding Padding, int Expected)
		{
			byte[] Plain = Bytes("thirteen byte");
			byte[] Cipher;
			using (TripleDES T = TripleDES.Create())
			{
				T.Key = Key24;
				// .NET pads 13 bytes to 16 with three bytes of value 3; PKCS#7 equals PKCS#5 for
				// 8-byte blocks.
				Cipher = T.EncryptCbc(Plain, IV8, PaddingMode.PKCS7);
			}
			byte[] Out;
			// With cpNone the padding stays: 16 bytes, the last three equal to 3.
			Assert.Equal(Expected, Decrypt3DES(Cipher, Padding, out Out));
			Assert.Equal(Plain, Out[..13]);
			if (Padding == TSBSymmetricCipherPadding.cpNone)
				Assert.Equal(new byte[] { 3, 3, 3 }, Out[13..16]);
		}

		// A last block ending in 0, or a ciphertext cut inside a block, is refused.
		[Theory]
		[InlineData(TSBSymmetricCipherPadding.cpPKCS5, 16)]
		[InlineData(TSBSymmetricCipherPadding.cpNone, 12)]
		public void TripleDESRefusesBadInput(TSBSymmetricCipherPadding Padding, int Length)
		{
			byte[] Cipher;
			using (TripleDES T = TripleDES.Create())
			{
				T.Key = Key24;
				// Sixteen zero bytes without padding decrypt to a last byte of 0, which is invalid
				// PKCS#5. Cutting to 12 ends inside the second 8-byte block.
				Cipher = T.EncryptCbc(new byte[16], IV8, PaddingMode.None)[..Length];
			}
			byte[] Out;
			Assert.ThrowsAny<EElCryptoProviderError>(() => Decrypt3DES(Cipher, Padding, out Out));
		}

		[Fact]
		public void IdentityCipherGivesInputBack()
		{
			TElSymmetricCrypto C = new TElSymmetricCryptoFactory().CreateInstance(28682);
			C.KeyMaterial = new TElSymmetricKeyMaterial(null);
			C.Padding = TSBSymmetricCipherPadding.cpPKCS5;
			byte[] In = Bytes("any length!");
			byte[] Out = new byte[In.Length];
			int OutSize = Out.Length;
			// Even with padding set, 11 bytes give 11 bytes back.
			C.Decrypt(In, 0, In.Length, ref Out, 0, ref OutSize);
			Assert.Equal(In.Length, OutSize);
			Assert.Equal(In, Out);
		}

		[Theory]
		[InlineData(28929, "", "abc", "a9993e364706816aba3e25717850c26c9cd0d89d")]
		[InlineData(28932, "", "abc", "ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad")]
		[InlineData(28935, "", "abc", "23097d223405d8228642a477bda255b32aadbce4bda0b3f7e36c9da7")]
		[InlineData(29441, "Jefe", "what do ya want for nothing?", "effcdf6ae5eb2fa2d27416d5f184df9c259a7c79")]
		[InlineData(29442, "Jefe", "what do ya want for nothing?", "a30e01098bc6dbbf45690f3a7e9e6d0f8bbea2a39e6148008fd05e44")]
		public void HashFunctionGivesPublishedValues(int Algorithm, string Key, string Data, string Expected)
		{
			SBHashFunction.TElHashFunction H;
			// An empty key selects the plain hash; otherwise HMAC is used with the key material.
			if (Key == "")
				H = new SBHashFunction.TElHashFunction(Algorithm, (TElCustomCryptoProvider)null);
			else
			{
				SBHashFunction.TElHMACKeyMaterial KeyMat = new SBHashFunction.TElHMACKeyMaterial(null);
				KeyMat.Key = Bytes(Key);
				H = new SBHashFunction.TElHashFunction(Algorithm, KeyMat);
			}
			byte[] D = Bytes(Data);
			// Splitting the data across two updates must give the same digest as one pass.
			H.Update(D, 0, 1);
			H.Update(D, 1, D.Length - 1);
			Assert.Equal(Expected, Convert.ToHexString(H.Finish()).ToLowerInvariant());
			H.Dispose();
		}

		[Fact]
		public void HashFunctionRefusesUnknownCode()
		{
			// 32767 is what the lookups return for unknown OIDs; the constructor throws for it.
			Assert.False(SBHashFunction.TElHashFunction.IsAlgorithmSupported(32767, null));
			Assert.Throws<EElCryptoProviderError>(() => new SBHashFunction.TElHashFunction(32767, (TElCustomCryptoProvider)null));
		}

		[Fact]
		public void RC4GivesPublishedOutputAlsoInParts()
		{
			SBRC4.TRC4Context Ctx = default(SBRC4.TRC4Context);
			SBRC4.__Global.Initialize(ref Ctx, Bytes("Key"));
			byte[] Out = null;
			SBRC4.__Global.Encrypt(ref Ctx, Bytes("Plaintext"), ref Out, 9);
			Assert.Equal("BBF316E8D940AF0AD3", Convert.ToHexString(Out));

			SBRC4.__Global.Initialize(ref Ctx, Bytes("Key"));
			byte[] Buf = (byte[])Out.Clone();
			// Decrypting in 4- and 5-byte parts from one context must continue the keystream
			// across calls.
			byte[] Head = Buf[..4], Tail = Buf[4..];
			// Input and output are the same array, so decryption runs in place.
			SBRC4.__Global.Decrypt(ref Ctx, Head, ref Head, 4);
			SBRC4.__Global.Decrypt(ref Ctx, Tail, ref Tail, 5);
			Assert.Equal("Plaintext", Encoding.ASCII.GetString(Head) + Encoding.ASCII.GetString(Tail));
		}

		static TElCustomCryptoKey ImportRSA(RSA Rsa)
		{
			byte[] Der = Rsa.ExportRSAPrivateKey();
			// The key is filled from a PKCS#1 RSAPrivateKey.
			TElCustomCryptoKey Key = BuiltIn.CreateKey(29697, 0, null);
			Key.ImportSecret(Der, 0, Der.Length, null);
			return Key;
		}

		static SBRDN.TElRelativeDistinguishedName RSAParams(byte[] Scheme, bool InputIsHash)
		{
			SBRDN.TElRelativeDistinguishedName P = new SBRDN.TElRelativeDistinguishedName();
			// The scheme is added only when given. With null the tests expect PKCS#1 v1.5, which
			// is what .NET uses on the other side.
			P.Add(SBCryptoProv.__Global.SB_CTXPROP_HASH_ALGORITHM, SBConstants.__Global.SB_OID_SHA256, 0);
			P.Add(SBCryptoProv.__Global.SB_CTXPROP_INPUT_IS_HASH, SBCryptoProvUtils.__Global.GetBufferFromBool(InputIsHash), 0);
			if (Scheme != null)
				P.Add(SBCryptoProv.__Global.SB_CTXPROP_ALGORITHM_SCHEME, Scheme, 0);
			return P;
		}

		[Theory]
		[InlineData(true)]
		[InlineData(false)]
		public void BuiltInRSADecryptsDotNetCiphertext(bool OAEP)
		{
			using (RSA Rsa = RSA.Create(2048))
			{
				TElCustomCryptoKey Key = ImportRSA(Rsa);
				byte[] Plain = Bytes("secret");
				byte[] Cipher = Rsa.Encrypt(Plain, OAEP ? RSAEncryptionPadding.OaepSHA256 : RSAEncryptionPadding.Pkcs1);
				byte[] Out = null;
				int OutSize = 0;
				SBRDN.TElRelativeDistinguishedName P = RSAParams(OAEP ? SBCryptoProv.__Global.SB_ALGSCHEME_OAEP : null, false);
				// The first call reports the modulus size, 256 for a 2048-bit key, not the
				// plaintext length; the second sets OutSize to the real length.
				BuiltIn.Decrypt(29697, 0, Key, Cipher, 0, Cipher.Length, ref Out, 0, ref OutSize, P);
				Assert.Equal(256, OutSize);
				Out = new byte[OutSize];
				BuiltIn.Decrypt(29697, 0, Key, Cipher, 0, Cipher.Length, ref Out, 0, ref OutSize, P);
				Assert.Equal(Plain, Out[..OutSize]);
			}
		}

		[Theory]
		[InlineData(true)]
		[InlineData(false)]
		public void BuiltInRSASignsWhatDotNetVerifies(bool PSS)
		{
			using (RSA Rsa = RSA.Create(2048))
			{
				TElCustomCryptoKey Key = ImportRSA(Rsa);
				byte[] Digest = SHA256.HashData(Bytes("message"));
				byte[] Sig = new byte[256];
				int SigSize = Sig.Length;
				// InputIsHash is true, so Digest is signed as it stands, not hashed again.
				BuiltIn.Sign(29697, Key, true, Digest, 0, Digest.Length, ref Sig, 0, ref SigSize, RSAParams(PSS ? SBCryptoProv.__Global.SB_ALGSCHEME_PSS : null, true));
				Assert.Equal(256, SigSize);
				Assert.True(Rsa.VerifyHash(Digest, Sig, HashAlgorithmName.SHA256, PSS ? RSASignaturePadding.Pss : RSASignaturePadding.Pkcs1));
			}
		}

		// The manager never hands an operation on a key back to the key's own provider.
		[Fact]
		public void ManagerSkipsTheKeysOwnProvider()
		{
			SBCryptoProvManager.TElCryptoProviderManager M = SBCryptoProvManager.__Global.CryptoProviderManager();
			TElCustomCryptoKey Key = BuiltIn.CreateKey(29697, 0, null);
			Assert.Same(BuiltIn, M.GetSuitableProvider(2, 29697, 0, null, null));
			// Only the key's own provider exists, so no provider qualifies and the call throws.
			Assert.Throws<EElCryptoProviderError>(() => M.GetSuitableProvider(2, 29697, 0, Key, null));
			// An unknown code still yields the built-in provider from this overload.
			Assert.Same(BuiltIn, M.GetSuitableProvider(12345, 0));
		}
	}
}
