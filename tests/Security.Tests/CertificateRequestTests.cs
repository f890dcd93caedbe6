using System;
using System.Formats.Asn1;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using SBAlgorithmIdentifier;
using SBASN1Tree;
using SBPKCS10;
using SBPublicKeyCrypto;
using SBUtils;
using Xunit;

namespace Security.Tests
{
	public class CertificateRequestTests
	{
		// Reaches the work LoadFromBuffer and Generate do behind the licence check.
		class Req : TElCertificateRequest
		{
			static readonly BindingFlags Priv = BindingFlags.NonPublic | BindingFlags.Instance;

			public object Field(string Name) => typeof(TElCertificateRequest).GetField(Name, Priv).GetValue(this);

			public void Parse(byte[] Der)
			{
				ClearInfo();
				TElASN1ConstrainedTag Root = new TElASN1ConstrainedTag();
				Assert.True(Root.LoadFromBuffer(Der));
				try
				{
					typeof(TElCertificateRequest).GetMethod("ProcessRoot", Priv).Invoke(this, new object[] { Root.GetField(0), Der });
				}
				catch (TargetInvocationException e)
				{
					throw e.InnerException;
				}
			}

			public void SetKey(TElPublicKeyMaterial Key)
			{
				typeof(TElCertificateRequest).GetField("FKeyMaterial", Priv).SetValue(this, Key);
				AdjustAlgorithmValues();
			}

			public bool Validate() => CheckSignature();

			public byte[] Write(int SignatureAlgorithm)
			{
				typeof(TElCertificateRequest).GetField("FSignatureAlgorithmIdentifier", Priv).SetValue(this,
					TElAlgorithmIdentifier.CreateByAlgorithm(SignatureAlgorithm));
				SetupExtensions();
				return WriteCertificateRequest();
			}
		}

		const string ChallengeOid = "1.2.840.113549.1.9.7";

		static byte[] Oid(string Dotted)
		{
			AsnWriter W = new AsnWriter(AsnEncodingRules.DER);
			W.WriteObjectIdentifier(Dotted);
			return W.Encode().Skip(2).ToArray();
		}

		static byte[] Printable(string S)
		{
			AsnWriter W = new AsnWriter(AsnEncodingRules.DER);
			W.WriteCharacterString(UniversalTagNumber.PrintableString, S);
			return W.Encode();
		}

		static byte[] DotNetRequest(RSA Rsa, byte[] Ski)
		{
			CertificateRequest R = new CertificateRequest("CN=T, E=a@b.c", Rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
			R.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(Ski, false));
			R.OtherRequestAttributes.Add(new AsnEncodedData(ChallengeOid, Printable("secret")));
			return R.CreateSigningRequest();
		}

		[Fact]
		public void PublicCallsAreRefusedByTheLicenceCheck()
		{
			using RSA Rsa = RSA.Create(1024);
			byte[] Der = DotNetRequest(Rsa, new byte[20]);
			ESecureBlackboxError E = Assert.Throws<ESecureBlackboxError>(() => new TElCertificateRequest().LoadFromBuffer(Der));
			Assert.Equal(1, E.HResult);
			Assert.Equal(0, TElCertificateRequest.DetectCertReqFileFormat(new MemoryStream(Der)));
		}

		[Fact]
		public void ReadsARequestDotNetMade()
		{
			using RSA Rsa = RSA.Create(2048);
			byte[] Ski = SHA1.HashData(new byte[] { 1 });
			using Req R = new Req();
			R.Parse(DotNetRequest(Rsa, Ski));

			Assert.Equal(2, R.Subject.Count);
			Assert.Equal(0, R.PublicKeyAlgorithm);
			Assert.Equal(2048, R.PublicKeySize);
			Assert.Equal(8, R.SignatureAlgorithm);
			Assert.Equal(2, R.Attributes.Count);
			int Challenge = R.Attributes[0].SequenceEqual(Oid(ChallengeOid)) ? 0 : 1;
			Assert.Equal(Printable("secret"), R.Attributes.get_Values(Challenge)[0] as byte[]);
			Assert.Equal(2, R.Extensions.Included & 2);
			Assert.Equal(Ski, R.Extensions.SubjectKeyIdentifier.KeyIdentifier);
		}

		[Fact]
		public void TheSignedBytesKeptByTheParserVerify()
		{
			using RSA Rsa = RSA.Create(2048);
			using Req R = new Req();
			R.Parse(DotNetRequest(Rsa, new byte[20]));
			Assert.True(Rsa.VerifyData((byte[])R.Field("FTBS"), (byte[])R.Field("FSignature"), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
		}

		[Fact]
		public void ValidatesAPssRequestDotNetMade()
		{
			using RSA Rsa = RSA.Create(2048);
			CertificateRequest N = new CertificateRequest("CN=T", Rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pss);
			byte[] Der = N.CreateSigningRequest(X509SignatureGenerator.CreateForRSA(Rsa, RSASignaturePadding.Pss));
			using Req R = new Req();
			R.Parse(Der);
			Assert.True(R.Validate());
			Der[Der.Length - 1] ^= 1;
			R.Parse(Der);
			Assert.False(R.Validate());
		}

		[Theory]
		[InlineData("3003020100")]                                  // one field instead of three
		[InlineData("300B3003020100300003020000")]                  // request info without name and key
		[InlineData("3012300B020100300030003000A0003000030100")]    // five fields in the request info
		public void ARequestOfTheWrongShapeIsRefused(string Hex)
		{
			using Req R = new Req();
			Assert.Throws<EElCertificateRequestError>(() => R.Parse(Convert.FromHexString(Hex)));
		}

		static TElPublicKeyMaterial NewKey(int KeyAlgorithm)
		{
			TElPublicKeyMaterial Key;
			if (KeyAlgorithm == 0)
				Key = new TElRSAKeyMaterial();
			else if (KeyAlgorithm == 4)
				Key = new TElDSAKeyMaterial();
			else
				Key = new TElECKeyMaterial() { CurveOID = SBConstants.__Global.SB_OID_EC_SECP256R1 };
			Key.Generate(KeyAlgorithm == 21 ? 256 : 1024);
			return Key;
		}

		// .NET checks RSA and ECDSA signatures itself; DSA it only parses, so that one is checked here.
		static CertificateRequest DotNetLoad(byte[] Der, int KeyAlgorithm)
		{
			CertificateRequestLoadOptions Opts = CertificateRequestLoadOptions.UnsafeLoadCertificateExtensions;
			if (KeyAlgorithm != 4)
				return CertificateRequest.LoadSigningRequest(Der, HashAlgorithmName.SHA256, Opts);
			CertificateRequest R = CertificateRequest.LoadSigningRequest(Der, HashAlgorithmName.SHA1, Opts | CertificateRequestLoadOptions.SkipSignatureValidation);
			AsnReader Seq = new AsnReader(Der, AsnEncodingRules.DER).ReadSequence();
			byte[] Tbs = Seq.ReadEncodedValue().ToArray();
			Seq.ReadEncodedValue();
			Assert.True(R.PublicKey.GetDSAPublicKey().VerifyData(Tbs, Seq.ReadBitString(out _), HashAlgorithmName.SHA1, DSASignatureFormat.Rfc3279DerSequence));
			return R;
		}

		[Theory]
		[InlineData(0, 8)]
		[InlineData(4, 5)]
		[InlineData(21, 18)]
		public void WritesASignedRequest(int KeyAlgorithm, int SignatureAlgorithm)
		{
			using Req R = new Req();
			R.SetKey(NewKey(KeyAlgorithm));
			R.Subject.Add(SBUtils.__Global.SB_CERT_OID_COMMON_NAME, Encoding.ASCII.GetBytes("T"), 19);
			R.Subject.Add(SBUtils.__Global.SB_CERT_OID_EMAIL, Encoding.ASCII.GetBytes("a@b.c"), 19);
			R.Attributes.Count = 1;
			R.Attributes[0] = Oid(ChallengeOid);
			R.Attributes.get_Values(0).Add(Printable("secret"));
			R.Options = 5;
			byte[] Der = R.Write(SignatureAlgorithm);

			CertificateRequest N = DotNetLoad(Der, KeyAlgorithm);
			Assert.Equal("E=a@b.c, CN=T", N.SubjectName.Name);
			// option 4 (set by default) writes the e-mail as IA5String, the rest as PrintableString
			Assert.Contains("1605" + Convert.ToHexString(Encoding.ASCII.GetBytes("a@b.c")), Convert.ToHexString(N.SubjectName.RawData));
			Assert.Equal(Printable("secret"), N.OtherRequestAttributes.Single(a => a.Oid.Value == ChallengeOid).RawData);
			X509SubjectKeyIdentifierExtension Ski = N.CertificateExtensions.OfType<X509SubjectKeyIdentifierExtension>().Single();
			Assert.Equal(20, Ski.SubjectKeyIdentifierBytes.Length);
			Assert.Equal(R.Extensions.SubjectKeyIdentifier.KeyIdentifier, Ski.SubjectKeyIdentifierBytes.ToArray());
		}

		// The extension request is written after the ordinary attributes, whatever count of
		// values the last of them has.
		[Theory]
		[InlineData(0)]
		[InlineData(2)]
		public void TheExtensionRequestFollowsAttributesOfAnyValueCount(int Values)
		{
			using Req R = new Req();
			R.SetKey(NewKey(0));
			R.Subject.Add(SBUtils.__Global.SB_CERT_OID_COMMON_NAME, Encoding.ASCII.GetBytes("T"), 19);
			R.Attributes.Count = 1;
			R.Attributes[0] = Oid("1.2.840.113549.1.9.2");
			for (int i = 0; i < Values; i++)
				R.Attributes.get_Values(0).Add(Printable("n" + i));
			R.Options = 1;
			byte[] Der = R.Write(8);

			using Req Back = new Req();
			Back.Parse(Der);
			Assert.Equal(2, Back.Attributes.Count);
			Assert.Equal(Values, Back.Attributes.get_Values(0).Count);
			Assert.Single(Back.Attributes.get_Values(1));
			Assert.Equal(R.Extensions.SubjectKeyIdentifier.KeyIdentifier, Back.Extensions.SubjectKeyIdentifier.KeyIdentifier);
		}
		static byte[] PrivateExponent(byte[] Pkcs1)
		{
			using RSA Rsa = RSA.Create();
			Rsa.ImportRSAPrivateKey(Pkcs1, out _);
			return Rsa.ExportParameters(true).D;
		}

		static TElCertificateRequest WithKey(byte[] Key)
		{
			TElCertificateRequest R = new TElCertificateRequest();
			Assert.Equal(0, R.LoadKeyFromBuffer(Key, 0, Key.Length));
			return R;
		}

		[Fact]
		public void LoadsAndSavesADotNetRsaKey()
		{
			using RSA Rsa = RSA.Create(1024);
			using TElCertificateRequest R = WithKey(Rsa.ExportRSAPrivateKey());
			Assert.Equal(0, R.PublicKeyAlgorithm);
			Assert.Equal(65535, R.SignatureAlgorithm);
			Assert.True(R.SaveKeyToBuffer(out byte[] Saved));
			Assert.Equal(Rsa.ExportParameters(true).D, PrivateExponent(Saved));
		}

		[Theory]
		[InlineData("")]
		[InlineData("pw")]
		public void SavesAndLoadsAPemKey(string Passphrase)
		{
			using RSA Rsa = RSA.Create(1024);
			byte[] Pem = Encoding.ASCII.GetBytes(Rsa.ExportRSAPrivateKeyPem());
			using TElCertificateRequest R = new TElCertificateRequest();
			Assert.Equal(0, R.LoadKeyFromBufferPEM(Pem, 0, Pem.Length, ""));
			Assert.True(R.SaveKeyToBufferPEM(out Pem, Passphrase));
			Assert.StartsWith("-----BEGIN RSA PRIVATE KEY-----", Encoding.ASCII.GetString(Pem));
			if (Passphrase == "")
			{
				using RSA Back = RSA.Create();
				Back.ImportFromPem(Encoding.ASCII.GetString(Pem));
				Assert.Equal(Rsa.ExportParameters(false).Modulus, Back.ExportParameters(false).Modulus);
				return;
			}
			using TElCertificateRequest Other = new TElCertificateRequest();
			Assert.Equal(20485, Other.LoadKeyFromBufferPEM(Pem, 0, Pem.Length, "wrong"));
			Assert.Equal(0, Other.LoadKeyFromBufferPEM(Pem, 0, Pem.Length, Passphrase));
			Assert.True(Other.SaveKeyToBuffer(out byte[] Saved));
			Assert.Equal(Rsa.ExportParameters(true).D, PrivateExponent(Saved));
		}

		static byte[] Rc4(byte[] Key, byte[] Data)
		{
			byte[] S = Enumerable.Range(0, 256).Select(x => (byte)x).ToArray();
			for (int i = 0, j = 0; i < 256; i++)
			{
				j = (j + S[i] + Key[i % Key.Length]) & 255;
				(S[i], S[j]) = (S[j], S[i]);
			}
			byte[] Out = new byte[Data.Length];
			for (int n = 0, i = 0, j = 0; n < Data.Length; n++)
			{
				i = (i + 1) & 255;
				j = (j + S[i]) & 255;
				(S[i], S[j]) = (S[j], S[i]);
				Out[n] = (byte)(Data[n] ^ S[(S[i] + S[j]) & 255]);
			}
			return Out;
		}

		// Header, salt, then the key blob, its first 8 bytes in the clear and the rest RC4 with
		// SHA-1(salt || password): 16 bytes, or 5 and eleven zeros for the weak form.
		[Theory]
		[InlineData("", true)]
		[InlineData("pw", true)]
		[InlineData("pw", false)]
		public void SavesAPvkKey(string Password, bool Strong)
		{
			using RSA Rsa = RSA.Create(1024);
			using TElCertificateRequest R = WithKey(Rsa.ExportRSAPrivateKey());
			Assert.Equal(0, R.SaveKeyToBufferPVK(out byte[] Pvk, Password, Strong));
			Assert.Equal("1EF1B5B0", Convert.ToHexString(Pvk, 0, 4));
			Assert.Equal(1, BitConverter.ToInt32(Pvk, 8));
			int SaltLen = BitConverter.ToInt32(Pvk, 16);
			byte[] Blob = Pvk.Skip(24 + SaltLen).ToArray();
			Assert.Equal(BitConverter.ToInt32(Pvk, 20), Blob.Length);
			if (Password != "")
			{
				byte[] Key = SHA1.HashData(Pvk.Skip(24).Take(SaltLen).Concat(Encoding.ASCII.GetBytes(Password)).ToArray()).Take(16).ToArray();
				if (!Strong)
					Array.Clear(Key, 5, 11);
				Blob = Blob.Take(8).Concat(Rc4(Key, Blob.Skip(8).ToArray())).ToArray();
			}
			using RSACryptoServiceProvider Back = new RSACryptoServiceProvider();
			Back.ImportCspBlob(Blob);
			Assert.Equal(Rsa.ExportParameters(true).D, Back.ExportParameters(true).D);
		}

		[Fact]
		public void PvkTakesNoEcKey()
		{
			using ECDsa Ec = ECDsa.Create(ECCurve.NamedCurves.nistP256);
			using TElCertificateRequest R = WithKey(Ec.ExportECPrivateKey());
			Assert.Equal(20484, R.SaveKeyToBufferPVK(out _, ""));
		}

		[Fact]
		public void GivesTheRsaNumbersAfterASizeQuery()
		{
			using RSA Rsa = RSA.Create(1024);
			RSAParameters P = Rsa.ExportParameters(false);
			using TElCertificateRequest R = WithKey(Rsa.ExportRSAPrivateKey());
			byte[] M = null, E = null;
			int MSize = 0, ESize = 0;
			Assert.False(R.GetRSAParams(ref M, ref MSize, ref E, ref ESize));
			M = new byte[MSize];
			E = new byte[ESize];
			Assert.True(R.GetRSAParams(ref M, ref MSize, ref E, ref ESize));
			Assert.Equal(P.Modulus, M);
			Assert.Equal(P.Exponent, E);
		}

		[Fact]
		public void GivesTheDsaNumbersAfterASizeQuery()
		{
			using DSA Dsa = DSA.Create(1024);
			DSAParameters D = Dsa.ExportParameters(true);
			AsnWriter W = new AsnWriter(AsnEncodingRules.DER);
			using (W.PushSequence())
			{
				W.WriteInteger(0);
				foreach (byte[] V in new[] { D.P, D.Q, D.G, D.Y, D.X })
					W.WriteInteger(new System.Numerics.BigInteger(V, true, true));
			}
			using TElCertificateRequest R = WithKey(W.Encode());
			Assert.Equal(4, R.PublicKeyAlgorithm);
			byte[][] B = new byte[4][];
			int[] S = new int[4];
			Assert.False(R.GetDSAParams(ref B[0], ref S[0], ref B[1], ref S[1], ref B[2], ref S[2], ref B[3], ref S[3]));
			for (int i = 0; i < 4; i++)
				B[i] = new byte[S[i]];
			Assert.True(R.GetDSAParams(ref B[0], ref S[0], ref B[1], ref S[1], ref B[2], ref S[2], ref B[3], ref S[3]));
			// .NET pads G and Y to the length of P; compare the numbers.
			Assert.Equal(new[] { D.P, D.Q, D.G, D.Y }.Select(V => new System.Numerics.BigInteger(V, true, true)), B.Select(V => new System.Numerics.BigInteger(V, true, true)));
		}
	}
}
