/*
 * Checks PEM encoding and decoding through TElPEMProcessor and the static SBPEM functions against
 * .NET's PemEncoding and BouncyCastle, in both directions, plain and passphrase-encrypted. It then
 * checks the decode error codes and the two Base64 detectors. Decode follows a measure-then-fill
 * pattern. With too small a buffer it returns 7427 and sets the size. A second call with that size
 * returns 0 and the data.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Prng;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using SBPEM;
using Xunit;
using P = SBPEM.__Global;

public class PemTests
{
	/// <summary>
	/// Gives BouncyCastle's PemReader a fixed passphrase, which it requests through IPasswordFinder
	/// when it meets an encrypted block.
	/// </summary>
	class Password : IPasswordFinder
	{
		readonly string S;
		public Password(string S) { this.S = S; }
		public char[] GetPassword() => S.ToCharArray();
	}

	[Fact]
	public void PlainRoundTripIsReadByDotNet()
	{
		byte[] Data = Enumerable.Range(0, 100).Select(i => (byte) i).ToArray();
		TElPEMProcessor Proc = new TElPEMProcessor { Header = "CERTIFICATE" };
		byte[] Pem = null;
		Assert.True(Proc.PEMEncode(Data, ref Pem, false));
		string Text = Encoding.ASCII.GetString(Pem);
		// Every body line is at most 64 characters; only the BEGIN and END lines may be longer.
		Assert.All(Text.Split('\n'), L => Assert.True(L.Length <= 64 || L.StartsWith("-----")));
		PemFields F = PemEncoding.Find(Text);
		Assert.Equal("CERTIFICATE", Text[F.Label]);
		Assert.Equal(Data, Convert.FromBase64String(Text[F.Base64Data]));

		// A fresh processor learns the label from the BEGIN line and stores it in Header.
		TElPEMProcessor Dec = new TElPEMProcessor();
		byte[] Out = null;
		Assert.Equal(0, Dec.PEMDecode(Pem, ref Out));
		Assert.Equal(Data, Out);
		Assert.Equal("CERTIFICATE", Dec.Header);

		// With a size of -1 Encode allocates the buffer itself.
		byte[] Alloc = null;
		int Size = -1;
		Assert.True(P.Encode(Data, ref Alloc, ref Size, "CERTIFICATE", false, ""));
		Assert.Equal(Pem, Alloc);
	}

	[Fact]
	public void EncryptedRoundTripIsReadByBouncyCastle()
	{
		using RSA Rsa = RSA.Create(1024);
		byte[] Key = Rsa.ExportRSAPrivateKey();
		TElPEMProcessor Proc = new TElPEMProcessor { Header = "RSA PRIVATE KEY", Passphrase = "pw" };
		byte[] Pem = null;
		Assert.True(Proc.PEMEncode(Key, ref Pem, true));
		string Text = Encoding.ASCII.GetString(Pem);
		// The encrypted output carries the OpenSSL-style Proc-Type and DEK-Info headers, with the
		// IV after the comma. BouncyCastle below must be able to decrypt it with the same
		// passphrase.
		Assert.Contains("Proc-Type: 4,ENCRYPTED\nDEK-Info: DES-EDE3-CBC,", Text);

		// The measuring call reports the exact plaintext length, not the padded one.
		byte[] Out = null;
		int Size = 0;
		string Header = null;
		Assert.Equal(7427, P.Decode(Pem, ref Out, "pw", ref Size, ref Header));
		Assert.Equal(Key.Length, Size);
		Out = new byte[Size];
		// With a buffer of exactly Key.Length bytes the second call returns 0, the key bytes and
		// the label.
		Assert.Equal(0, P.Decode(Pem, ref Out, "pw", ref Size, ref Header));
		Assert.Equal(Key, Out);
		Assert.Equal("RSA PRIVATE KEY", Header);

		var Pair = (AsymmetricCipherKeyPair) new PemReader(new StringReader(Text), new Password("pw")).ReadObject();
		Assert.Equal(Rsa.ExportParameters(false).Modulus, ((RsaKeyParameters) Pair.Public).Modulus.ToByteArrayUnsigned());
	}

	[Theory]
	[InlineData("DES-EDE3-CBC")]
	[InlineData("DES-CBC")]
	[InlineData("AES-128-CBC")]
	[InlineData("AES-192-CBC")]
	[InlineData("AES-256-CBC")]
	public void DecodesKeysEncryptedByOpenSslRules(string Cipher)
	{
		// A seeded generator fixes the key and the IV, so the wrong passphrase below fails the
		// padding check every time.
		SecureRandom Random = new SecureRandom(new DigestRandomGenerator(new Sha256Digest()));
		Random.SetSeed(new byte[] { 1, 2, 3 });
		RsaKeyPairGenerator Generator = new RsaKeyPairGenerator();
		Generator.Init(new KeyGenerationParameters(Random, 1024));
		AsymmetricKeyParameter Private = Generator.GenerateKeyPair().Private;
		// The PKCS#1 RSAPrivateKey bytes, which are what the decoder must return after decryption.
		byte[] Key = PrivateKeyInfoFactory.CreatePrivateKeyInfo(Private).ParsePrivateKey().GetEncoded();
		StringWriter Writer = new StringWriter();
		// MiscPemGenerator writes an "RSA PRIVATE KEY" block encrypted with the given cipher and
		// passphrase, drawing its IV from the seeded Random.
		new PemWriter(Writer).WriteObject(new MiscPemGenerator(Private, Cipher, "secret".ToCharArray(), Random));
		byte[] Pem = Encoding.ASCII.GetBytes(Writer.ToString());

		TElPEMProcessor Proc = new TElPEMProcessor { Passphrase = "secret" };
		byte[] Out = null;
		Assert.Equal(0, Proc.PEMDecode(Pem, ref Out));
		Assert.Equal(Key, Out);
		Assert.Equal("RSA PRIVATE KEY", Proc.Header);

		Proc.Passphrase = "wrong";
		// A wrong passphrase gives a non-zero code that is not the size code 7427, and Out comes
		// back as an empty array.
		int Res = Proc.PEMDecode(Pem, ref Out);
		Assert.NotEqual(0, Res);
		Assert.NotEqual(7427, Res);
		Assert.Empty(Out);
	}

	[Theory]
	[InlineData("\x30\x03\x02\x01\x05", 7426)]
	[InlineData("-----BEGIN X-----\nTWFu\n", 7425)]
	[InlineData("-----BEGIN X-----\nTW*u\n-----END X-----\n", 7425)]
	[InlineData("-----BEGIN X-----\nProc-Type: 4,ENCRYPTED\nDEK-Info: RC9-CBC,0011\n\nTWFu\n-----END X-----\n", 7429)]
	public void DecodeErrorsAreReportedAndRaised(string Input, int Code)
	{
		byte[] Out = null;
		// Size 100 is enough for these inputs, so each code comes from the content. Raw DER gives
		// 7426, a missing END line or a '*' in the Base64 gives 7425, and an unknown DEK-Info
		// cipher gives 7429.
		int Size = 100;
		string Header = null;
		// Latin1 maps each char to one byte, so the escaped raw bytes reach Decode unchanged.
		Assert.Equal(Code, P.Decode(Encoding.Latin1.GetBytes(Input), ref Out, "", ref Size, ref Header));
		// RaisePEMError turns a code into an EElPEMError that carries it as HResult.
		EElPEMError E = Assert.Throws<EElPEMError>(() => P.RaisePEMError(Code));
		Assert.Equal(Code, E.HResult);
	}

	[Theory]
	[InlineData("TWFu\r\nTWE=", false, true)]
	[InlineData("-----BEGIN X-----", false, false)]
	[InlineData(" \r\n==", false, false)]
	[InlineData("TWFu", true, true)]
	[InlineData("\uFEFFTWFu", true, true)]
	[InlineData("TW\u0146u", true, false)]
	public void RecognisesBase64Text(string Text, bool Unicode, bool Expected)
	{
		// The Unicode detector accepts UTF-16LE Base64 with or without a byte-order mark but
		// refuses U+0146. The byte detector refuses each UTF-16 case here. For byte input, CRLF
		// between groups is accepted, while a boundary line or only whitespace and padding is not.
		if ( Unicode )
		{
			Assert.Equal(Expected, P.IsBase64UnicodeSequence(Encoding.Unicode.GetBytes(Text)));
			Assert.False(P.IsBase64Sequence(Encoding.Unicode.GetBytes(Text)));
		}
		else
			Assert.Equal(Expected, P.IsBase64Sequence(Encoding.Latin1.GetBytes(Text)));
	}
}
