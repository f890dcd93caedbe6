using System;
using System.Collections.Generic;
using System.Formats.Asn1;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using SBUtils;
using SBX509;
using SBX509Ext;
using Xunit;

public class X509Tests
{
	// Runs the certificate's protected work behind the licence check.
	class TestCert : TElX509Certificate
	{
		public TestCert(byte[] Der = null, byte[] Key = null)
		{
			if (Der != null)
				Load(Der);
			if (Key != null)
				LoadKeyFromBuffer(Key);
		}

		public void Load(byte[] Der)
		{
			FPData = Der;
			FAllSize = Der.Length;
			ReadCertificateFromASN();
		}

		public byte[] Data => FPData;

		public SBPublicKeyCrypto.TElPublicKeyMaterial KeyMaterial { set => FKeyMaterial = value; }

		/// <summary>
		/// Generates as Generate does; FinishGeneration meets the check when it reloads what it
		/// wrote, and the test goes on behind it with the bytes and key it had made.
		/// </summary>
		public byte[] GenerateBehindCheck(int KeyAlgorithm, int SignatureAlgorithm, int Bits, TestCert CA = null)
		{
			if (CA != null)
			{
				FCACert = CA;
				FCAAvailable = true;
				AdjustCACertificateProperties();
			}
			SetupAlgorithmIdentifiers(KeyAlgorithm, SignatureAlgorithm);
			GenerateKeyMaterial(Bits);
			byte[] Key = null;
			int Size = 0;
			FGenKeyMaterial.SaveSecret(ref Key, 0, ref Size);
			Key = new byte[Size];
			FGenKeyMaterial.SaveSecret(ref Key, 0, ref Size);
			FGenerate = true;
			Assert.Throws<ESecureBlackboxError>(() => FinishGeneration());
			ReadCertificateFromASN();
			LoadKeyFromBuffer(Key, 0, Size);
			return SBUtils.__Global.CloneBuffer(FPData, 0, FAllSize);
		}
	}

	static readonly DateTimeOffset Now = new DateTimeOffset(DateTime.UtcNow.Date, TimeSpan.Zero);

	static X509Certificate2 DotNetCert(AsymmetricAlgorithm Key, string Subject = "CN=Test, C=US", byte[] Serial = null)
	{
		CertificateRequest Req = Key is RSA ? new CertificateRequest(Subject, (RSA)Key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
			: new CertificateRequest(Subject, (ECDsa)Key, HashAlgorithmName.SHA256);
		Req.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(Req.PublicKey, false));
		if (Serial == null)
			return Req.CreateSelfSigned(Now.AddDays(-1), Now.AddDays(30));
		return Req.Create(Req.SubjectName, X509SignatureGenerator.CreateForRSA((RSA)Key, RSASignaturePadding.Pkcs1), Now.AddDays(-1), Now.AddDays(30), Serial);
	}

	static readonly RSA Rsa = RSA.Create(2048);
	static readonly X509Certificate2 RsaCert = DotNetCert(Rsa);
	static TestCert RsaTestCert() => new TestCert(RsaCert.RawData, Rsa.ExportRSAPrivateKey());

	static TestCert DsaTestCert()
	{
		TestCert Cert = new TestCert();
		Cert.SetSubject(new TName { CommonName = "Dsa" });
		Cert.SetIssuer(new TName { CommonName = "Dsa" });
		Cert.SerialNumber = new byte[] { 1 };
		Cert.ValidFrom = Now.UtcDateTime;
		Cert.ValidTo = Now.UtcDateTime.AddDays(1);
		Cert.GenerateBehindCheck(4, 5, 1024);
		return Cert;
	}

	// The same key: its signatures verify with the test key's public half.
	static void IsSameKey(byte[] Key)
	{
		using (RSA Back = RSA.Create())
		{
			Back.ImportRSAPrivateKey(Key, out _);
			byte[] Signature = Back.SignData(new byte[] { 1 }, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
			Assert.True(Rsa.VerifyData(new byte[] { 1 }, Signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
		}
	}

	static void IsLicenceError(Action Call)
	{
		ESecureBlackboxError E = Assert.Throws<ESecureBlackboxError>(Call);
		Assert.Contains("License", E.Message);
	}

	static bool SignedBy(byte[] Der, X509Certificate2 Issuer, HashAlgorithmName Hash)
	{
		AsnReader Cert = new AsnReader(Der, AsnEncodingRules.DER).ReadSequence();
		byte[] Tbs = Cert.ReadEncodedValue().ToArray();
		Cert.ReadSequence();
		byte[] Signature = Cert.ReadBitString(out _);
		using (RSA Key = Issuer.GetRSAPublicKey())
			if (Key != null)
				return Key.VerifyData(Tbs, Signature, Hash, RSASignaturePadding.Pkcs1);
		using (ECDsa Key = Issuer.GetECDsaPublicKey())
			return Key.VerifyData(Tbs, Signature, Hash, DSASignatureFormat.Rfc3279DerSequence);
	}

	[Fact]
	public void GatedPublicCallsAreRefusedWithTheLicenceError()
	{
		TElX509Certificate Cert = new TElX509Certificate();
		IsLicenceError(() => Cert.LoadFromBuffer(RsaCert.RawData));
		IsLicenceError(() => Cert.Generate(0, 16));
		IsLicenceError(() => Cert.Validate());
		TestCert Loaded = RsaTestCert();
		// Storages and messages keep copies, and copying loads the certificate again.
		IsLicenceError(() => Loaded.SaveToBufferSPC(out _));
		IsLicenceError(() => Loaded.SaveToBufferPFX(out _, "pw", 29187, 29189));
		byte[] Out = null;
		int Size = 0;
		IsLicenceError(() => Loaded.Sign(new byte[] { 1 }, ref Out, ref Size));
		Assert.Equal(0, TElX509Certificate.DetectCertFileFormat(new MemoryStream(RsaCert.RawData)));
	}

	[Fact]
	public void LoadsAndReadsACertificate()
	{
		TestCert Cert = RsaTestCert();
		Assert.Equal(3, Cert.Version);
		Assert.Equal(RsaCert.SerialNumberBytes.ToArray(), Cert.SerialNumber);
		Assert.Equal("Test", Cert.SubjectName.CommonName);
		Assert.Equal("US", Cert.IssuerName.Country);
		Assert.Equal(2, Cert.SubjectRDN.Count);
		Assert.Equal(RsaCert.NotBefore.ToUniversalTime(), Cert.ValidFrom);
		Assert.Equal(RsaCert.NotAfter.ToUniversalTime(), Cert.ValidTo);
		Assert.Equal(0, Cert.PublicKeyAlgorithm);
		Assert.Equal(8, Cert.SignatureAlgorithm);
		Assert.Equal(2048, Cert.GetPublicKeySize());
		Assert.True(Cert.SelfSigned && Cert.CanSign && Cert.CanEncrypt);
		Assert.Equal(SHA1.HashData(RsaCert.RawData), SBUtils.__Global.DigestToBinary160(Cert.GetHashSHA1()));
		Assert.Equal(MD5.HashData(RsaCert.RawData), SBUtils.__Global.StructureToByteArray(Cert.GetHashMD5()));
		Assert.Equal(2, Cert.Extensions.Included & 2);
		Assert.Equal(Convert.FromHexString(RsaCert.Extensions.OfType<X509SubjectKeyIdentifierExtension>().Single().SubjectKeyIdentifier),
			Cert.Extensions.SubjectKeyIdentifier.KeyIdentifier);

		byte[] Modulus = null, Exponent = null;
		int ModulusSize = 0, ExponentSize = 0;
		Assert.False(Cert.GetRSAParams(ref Modulus, ref ModulusSize, ref Exponent, ref ExponentSize));
		Modulus = new byte[ModulusSize];
		Exponent = new byte[ExponentSize];
		Assert.True(Cert.GetRSAParams(ref Modulus, ref ModulusSize, ref Exponent, ref ExponentSize));
		Assert.Equal(Rsa.ExportParameters(false).Modulus, Modulus.SkipWhile(B => B == 0));
		Assert.Throws<EElCertificateError>(() => Cert.GetDSSParams(ref Modulus, ref ModulusSize, ref Modulus, ref ModulusSize,
			ref Modulus, ref ModulusSize, ref Modulus, ref ModulusSize));
	}

	[Fact]
	public void ReadsANegativeSerialWithALeadingZero()
	{
		byte[] Der = DotNetCert(Rsa, "CN=S", new byte[] { 0x11, 0x22 }).RawData;
		int At = Convert.ToHexString(Der).IndexOf("02021122") / 2;
		Der[At + 2] = 0x81;
		TestCert Cert = new TestCert(Der);
		Assert.Equal(new byte[] { 0, 0x81, 0x22 }, Cert.SerialNumber);
		Assert.True(Cert.NegativeSerial);
	}

	[Fact]
	public void RejectsMalformedCertificates()
	{
		Assert.Throws<EElCertificateError>(() => new TestCert(RsaCert.RawData.Take(RsaCert.RawData.Length - 10).ToArray()));
		// A body without the version field is version 1, which must end after the public key.
		AsnReader Outer = new AsnReader(RsaCert.RawData, AsnEncodingRules.DER).ReadSequence();
		AsnReader Tbs = Outer.ReadSequence();
		Tbs.ReadEncodedValue();
		AsnWriter W = new AsnWriter(AsnEncodingRules.DER);
		using (W.PushSequence())
		{
			using (W.PushSequence())
				while (Tbs.HasData)
					W.WriteEncodedValue(Tbs.ReadEncodedValue().Span);
			while (Outer.HasData)
				W.WriteEncodedValue(Outer.ReadEncodedValue().Span);
		}
		Assert.Throws<EElCertificateError>(() => new TestCert(W.Encode()));
		Assert.Throws<EElCertificateError>(() => new TElX509Certificate().LoadFromBuffer(new byte[0]));
	}

	[Fact]
	public void SavesTheLoadedBytesInDERAndPEM()
	{
		TestCert Cert = RsaTestCert();
		Assert.True(Cert.SaveToBuffer(out byte[] Der));
		Assert.Equal(RsaCert.RawData, Der);
		byte[] Buf = new byte[10];
		int Size = 10;
		Assert.False(Cert.SaveToBuffer(ref Buf, ref Size));
		Assert.Equal(Der.Length, Size);
		Assert.True(Cert.SaveToBufferPEM(out byte[] Pem, ""));
		Assert.Equal(Der, X509Certificate2.CreateFromPem(System.Text.Encoding.ASCII.GetString(Pem)).RawData);

		TElX509Certificate Fresh = new TElX509Certificate();
		Fresh.SetSubject(new TName { CommonName = "A", EMailAddress = "a@b.c" });
		Assert.Equal("E=a@b.c, CN=A", new X500DistinguishedName(Fresh.WriteSubject()).Name);
		Assert.Throws<EElCertificateError>(() => Fresh.WriteIssuer());

		// RFC 5280 leaves out the qualifiers and a notice's parts that have nothing to say.
		TElSinglePolicyInformation Policy = new TElSinglePolicyInformation { PolicyIdentifier = new byte[] { 0x2A, 3 } };
		Assert.Null(Org.BouncyCastle.Asn1.X509.PolicyInformation.GetInstance(Fresh.WritePolicyInformation(Policy)).PolicyQualifiers);
		Policy.CPSURI = "http://a";
		Policy.UserNotice.ExplicitText = "t";
		Org.BouncyCastle.Asn1.Asn1Sequence Qualifiers = Org.BouncyCastle.Asn1.X509.PolicyInformation.GetInstance(Fresh.WritePolicyInformation(Policy)).PolicyQualifiers;
		Assert.Equal("http://a", Org.BouncyCastle.Asn1.X509.PolicyQualifierInfo.GetInstance(Qualifiers[0]).Qualifier.ToString());
		Org.BouncyCastle.Asn1.X509.UserNotice Notice = Org.BouncyCastle.Asn1.X509.UserNotice.GetInstance(
			Org.BouncyCastle.Asn1.X509.PolicyQualifierInfo.GetInstance(Qualifiers[1]).Qualifier);
		Assert.Null(Notice.NoticeRef);
		Assert.Equal("t", Notice.ExplicitText.GetString());
	}

	[Theory]
	[InlineData(0, 3, 1024, "SHA1")]
	[InlineData(21, 18, 256, "SHA256")]
	public void GeneratesASelfSignedCertificateThatDotNetVerifies(int KeyAlgorithm, int SignatureAlgorithm, int Bits, string Hash)
	{
		TestCert Cert = new TestCert();
		Cert.SetSubject(new TName { CommonName = "T", Country = "US" });
		Cert.SetIssuer(new TName { CommonName = "T", Country = "US" });
		Cert.SerialNumber = new byte[] { 1, 2, 3 };
		Cert.ValidFrom = Now.UtcDateTime;
		Cert.ValidTo = Now.UtcDateTime.AddYears(1);
		Cert.Extensions.Included = 2;
		byte[] Der = Cert.GenerateBehindCheck(KeyAlgorithm, SignatureAlgorithm, Bits);

		X509Certificate2 Net = X509CertificateLoader.LoadCertificate(Der);
		Assert.Equal("CN=T, C=US", Net.Subject);
		Assert.Equal("010203", Net.SerialNumber);
		Assert.True(SignedBy(Der, Net, new HashAlgorithmName(Hash)));
		Assert.True(Cert.ValidateWithCA(Cert));
		Assert.True(Cert.PrivateKeyExists && Cert.IsKeyValid());
		// The SubjectKeyIdentifier was filled in with the SHA-1 of the public key.
		Assert.Equal(20, Net.Extensions.OfType<X509SubjectKeyIdentifierExtension>().Single().SubjectKeyIdentifierBytes.Length);
	}

	[Fact]
	public void GeneratesACertificateIssuedByACA()
	{
		TestCert CA = RsaTestCert();
		TestCert Cert = new TestCert();
		Cert.SetSubject(new TName { CommonName = "Leaf" });
		Cert.SerialNumber = new byte[] { 7 };
		Cert.ValidFrom = Now.UtcDateTime;
		Cert.ValidTo = Now.UtcDateTime.AddDays(1);
		Cert.Extensions.Included = 3;
		byte[] Der = Cert.GenerateBehindCheck(0, 3, 1024, CA);

		X509Certificate2 Net = X509CertificateLoader.LoadCertificate(Der);
		Assert.Equal(RsaCert.Subject, Net.Issuer);
		Assert.Equal(CA.Extensions.SubjectKeyIdentifier.KeyIdentifier, Cert.Extensions.AuthorityKeyIdentifier.KeyIdentifier);
		Assert.Equal(CA.Extensions.SubjectKeyIdentifier.KeyIdentifier,
			Net.Extensions.OfType<X509AuthorityKeyIdentifierExtension>().Single().KeyIdentifier.Value.ToArray());
		Assert.True(SignedBy(Der, RsaCert, HashAlgorithmName.SHA1));
		Assert.True(Cert.ValidateWithCA(CA));
		Assert.False(Cert.ValidateWithCA(Cert));
		Assert.False(Cert.SelfSigned);
	}

	[Fact]
	public void WritesExplicitECParametersWithoutACofactor()
	{
		ECCurve Curve = ECDsa.Create(ECCurve.NamedCurves.nistP256).ExportExplicitParameters(false).Curve;
		// With no cofactor the hash still follows the order; the seed goes as a BIT STRING.
		Curve.Cofactor = new byte[0];
		TestCert Cert = new TestCert { KeyMaterial = new SBPublicKeyCrypto.TElECKeyMaterial { FCurve = Curve, FHashAlgorithm = 28929 } };
		Cert.ECParams.Seed = Curve.Seed;
		AsnReader Params = new AsnReader(Cert.WriteECParams(), AsnEncodingRules.DER).ReadSequence();
		Params.ReadEncodedValue();
		Params.ReadEncodedValue();
		AsnReader CurveParts = Params.ReadSequence();
		CurveParts.ReadOctetString();
		CurveParts.ReadOctetString();
		Assert.Equal(Curve.Seed, CurveParts.ReadBitString(out _));
		Params.ReadEncodedValue();
		Params.ReadEncodedValue();
		Assert.Equal("1.3.14.3.2.26", Params.ReadSequence().ReadObjectIdentifier());
		Assert.False(Params.HasData);
	}

	[Fact]
	public void StartsAndCancelsBackgroundGeneration()
	{
		TElX509Certificate Cert = new TElX509Certificate();
		Cert.BeginGenerate(0, 16);
		Cert.CancelGeneration();
		Assert.False(Cert.AsyncOperationFinished());
		Assert.Throws<EElX509Error>(() => Cert.CancelGeneration());
		Assert.Throws<EElX509Error>(() => Cert.EndGenerate());
		EElX509Error E = Assert.Throws<EElX509Error>(() => Cert.BeginGenerate(21, 8));
		Assert.Equal("Invalid public key algorithm", E.Message);
	}

	[Fact]
	public void ValidatesTheSignatureWithTheCAKey()
	{
		TestCert Cert = RsaTestCert();
		Assert.True(Cert.ValidateWithCA(Cert));
		TestCert EC = new TestCert(DotNetCert(ECDsa.Create(ECCurve.NamedCurves.nistP256)).RawData);
		Assert.True(EC.ValidateWithCA(EC));
		Assert.False(Cert.ValidateWithCA(EC));
		Cert.Data[Cert.Data.Length - 5] ^= 1;
		Cert.Load(Cert.Data);
		Assert.False(Cert.ValidateWithCA(Cert));
		// RSASSA-PSS over SHA-256, with MGF1 over SHA-256 and a 32-byte salt
		TestCert Pss = new TestCert(new CertificateRequest("CN=Pss", Rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pss)
			.CreateSelfSigned(Now.AddDays(-1), Now.AddDays(30)).RawData);
		Assert.True(Pss.ValidateWithCA(Pss));
		Pss.Data[Pss.Data.Length - 5] ^= 1;
		Pss.Load(Pss.Data);
		Assert.False(Pss.ValidateWithCA(Pss));
	}

	[Fact]
	public void LoadsAndSavesDERKeys()
	{
		TElX509Certificate Cert = new TElX509Certificate();
		Cert.LoadKeyFromBuffer(Rsa.ExportRSAPrivateKey());
		Assert.True(Cert.PrivateKeyExists);
		Assert.True(Cert.SaveKeyToBuffer(out byte[] Key));
		IsSameKey(Key);
		Assert.Equal("No private key found", Assert.Throws<EElX509Error>(() => new TElX509Certificate().LoadKeyFromBuffer(new byte[] { 1, 2, 3 })).Message);
	}

	[Fact]
	public void SavesAndLoadsPEMKeys()
	{
		TestCert Cert = RsaTestCert();
		Assert.True(Cert.SaveKeyToBufferPEM(out byte[] Plain, ""));
		Assert.StartsWith("-----BEGIN RSA PRIVATE KEY-----", System.Text.Encoding.ASCII.GetString(Plain));
		byte[] Pem = new byte[0];
		int Size = 0;
		Assert.False(Cert.SaveKeyToBufferPEM(ref Pem, ref Size, "pw"));
		Pem = new byte[Size];
		Assert.True(Cert.SaveKeyToBufferPEM(ref Pem, ref Size, "pw"));
		Assert.Contains("ENCRYPTED", System.Text.Encoding.ASCII.GetString(Pem));

		TestCert Back = new TestCert(RsaCert.RawData);
		Assert.Equal(0, Back.LoadKeyFromBufferPEM(Pem, "pw"));
		Assert.True(Back.PrivateKeyExists);
		int Wrong;
		try
		{
			Wrong = new TestCert(RsaCert.RawData).LoadKeyFromBufferPEM(Pem, "bad");
		}
		catch (Exception)
		{
			Wrong = -1;
		}
		Assert.NotEqual(0, Wrong);
	}

	[Theory]
	[InlineData("pw", true)]
	[InlineData("pw", false)]
	[InlineData("", true)]
	public void SavesAndLoadsPVKKeys(string Password, bool Strong)
	{
		TestCert Cert = RsaTestCert();
		Assert.Equal(0, Cert.SaveKeyToBufferPVK(out byte[] Pvk, Password, Strong));
		Assert.Equal(new byte[] { 0x1E, 0xF1, 0xB5, 0xB0 }, Pvk.Take(4));
		Assert.Equal(Password.Length > 0 ? 16 : 0, BitConverter.ToInt32(Pvk, 16));
		TElX509Certificate Back = new TElX509Certificate();
		Assert.Equal(0, Back.LoadKeyFromBufferPVK(Pvk, Password));
		Assert.True(Back.SaveKeyToBuffer(out byte[] Key));
		IsSameKey(Key);
		if (Password.Length > 0)
			Assert.Equal(20482, new TElX509Certificate().LoadKeyFromBufferPVK(Pvk, "bad"));
		else
			using (RSACryptoServiceProvider Csp = new RSACryptoServiceProvider())
				Csp.ImportCspBlob(Pvk.Skip(24).ToArray());
		Assert.Equal(20481, new TElX509Certificate().LoadKeyFromBufferPVK(Pvk.Take(Pvk.Length - 1).ToArray(), Password));
	}

	[Fact]
	public void SavesAndLoadsMSKeyBlobs()
	{
		TestCert Cert = RsaTestCert();
		byte[] Blob = null;
		int Size = 0;
		Assert.Equal(8452, Cert.SaveKeyToBufferMS(ref Blob, ref Size));
		Blob = new byte[Size];
		Assert.Equal(0, Cert.SaveKeyToBufferMS(ref Blob, ref Size));
		Assert.Equal(7, Blob[0]);
		Assert.Equal("RSA2", System.Text.Encoding.ASCII.GetString(Blob, 8, 4));
		using (RSACryptoServiceProvider Csp = new RSACryptoServiceProvider())
		{
			Csp.ImportCspBlob(Blob);
			TElX509Certificate Back = new TElX509Certificate();
			Assert.Equal(0, Back.LoadKeyFromBufferMS(Csp.ExportCspBlob(true)));
			Assert.True(Back.SaveKeyToBuffer(out byte[] Key));
			IsSameKey(Key);
		}

		// DSA goes as the CryptoAPI's version-2 blob, alone and in an unencrypted PVK.
		TestCert Dsa = DsaTestCert();
		Assert.True(Dsa.SaveKeyToBuffer(out byte[] DsaKey));
		Assert.Equal(0, Dsa.SaveKeyToBufferMS(out byte[] DsaBlob));
		Assert.Equal("DSS2", System.Text.Encoding.ASCII.GetString(DsaBlob, 8, 4));
		Assert.Equal(0, Dsa.SaveKeyToBufferPVK(out byte[] DsaPvk, "", true));
		Assert.Equal(DsaBlob, DsaPvk.Skip(24));
		TElX509Certificate FromBlob = new TElX509Certificate(), FromPvk = new TElX509Certificate();
		Assert.Equal(0, FromBlob.LoadKeyFromBufferMS(DsaBlob));
		Assert.Equal(0, FromPvk.LoadKeyFromBufferPVK(DsaPvk, ""));
		Assert.True(FromBlob.SaveKeyToBuffer(out byte[] KeyFromBlob));
		Assert.True(FromPvk.SaveKeyToBuffer(out byte[] KeyFromPvk));
		Assert.Equal(DsaKey, KeyFromBlob);
		Assert.Equal(DsaKey, KeyFromPvk);
	}

	static byte[] T(int Tag, params byte[][] Parts) => SBASN1.__Global.WritePrimitive((byte)Tag, Parts.SelectMany(P => P).ToArray());
	static byte[] Oid(TBufferTypeConst Oid) => SBASN1.__Global.WriteOID(Oid);
	static byte[] Int(byte[] Value) => SBASN1.__Global.WriteInteger(Value, 2);
	static byte[] Oct(byte[] Value) => SBASN1.__Global.WriteOctetString(Value);

	// A PKCS#15 token with a password recipient: RFC 3211 wrap of the content key (length, check
	// bytes and key, padded, CBC-encrypted twice) and the content encrypted under it.
	static byte[] Pkcs15(string Password, byte[] Salt, int Iterations, byte[] Content)
	{
		byte[] Cek = RandomNumberGenerator.GetBytes(24), Iv = RandomNumberGenerator.GetBytes(8), ContentIv = RandomNumberGenerator.GetBytes(8);
		byte[] Block = new byte[] { 24, (byte)~Cek[0], (byte)~Cek[1], (byte)~Cek[2] }.Concat(Cek).Concat(new byte[4]).ToArray();
		byte[] Wrapped, Encrypted;
		using (TripleDES Des = TripleDES.Create())
		{
			Des.Key = Rfc2898DeriveBytes.Pbkdf2(Password, Salt, Iterations, HashAlgorithmName.SHA1, 24);
			byte[] First = Des.EncryptCbc(Block, Iv, PaddingMode.None);
			Wrapped = Des.EncryptCbc(First, First.Skip(First.Length - 8).ToArray(), PaddingMode.None);
			Des.Key = Cek;
			Encrypted = Des.EncryptCbc(Content, ContentIv, PaddingMode.PKCS7);
		}
		byte[] Recipient = T(0xA3, Int(new byte[] { 0 }), T(0xA0, Oid(SBConstants.__Global.SB_OID_PBKDF2), T(0x30, Oct(Salt), Int(BitConverter.GetBytes(Iterations).Reverse().ToArray()))),
			T(0x30, Oid(SBConstants.__Global.SB_OID_PWRI_KEK), T(0x30, Oid(SBConstants.__Global.SB_OID_DES_EDE3_CBC), Oct(Iv))), Oct(Wrapped));
		byte[] EncryptedContent = T(0x30, Oid(SBConstants.__Global.SB_OID_DATA), T(0x30, Oid(SBConstants.__Global.SB_OID_DES_EDE3_CBC), Oct(ContentIv)), T(0x80, Encrypted));
		return T(0x30, Oid(SBConstants.__Global.SB_OID_PKCS15), T(0xA0, T(0x30, Int(new byte[] { 0 }), T(0x30, T(0xA0, T(0xA0, T(0x30, T(0xA1, T(0x30,
			T(0xA2, Int(new byte[] { 2 }), T(0x31, Recipient), EncryptedContent))))))))));
	}

	[Fact]
	public void LoadsPKCS15Keys()
	{
		RSAParameters P = Rsa.ExportParameters(true);
		byte[] Data = Pkcs15("pw", new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 }, 100, T(0x30, Int(P.P), Int(P.Q), Int(P.DP), Int(P.DQ), Int(P.InverseQ)));

		TestCert Cert = new TestCert(RsaCert.RawData);
		Cert.LoadKeyFromBufferPKCS15(Data, "pw");
		Assert.True(Cert.PrivateKeyExists);
		Assert.True(Cert.SaveKeyToBuffer(out byte[] Key));
		IsSameKey(Key);
		Assert.Throws<EElX509Error>(() => new TestCert(RsaCert.RawData).LoadKeyFromBufferPKCS15(Data, "bad"));
		Assert.Equal("Invalid key material", Assert.Throws<EElX509Error>(() => new TElX509Certificate().LoadKeyFromBufferPKCS15(Data, "pw")).Message);
	}

	[Fact]
	public void DetectsKeyFileFormats()
	{
		TestCert Cert = RsaTestCert();
		Cert.SaveKeyToBufferPEM(out byte[] Pem, "");
		Cert.SaveKeyToBufferPVK(out byte[] Pvk, "pw", true);
		Assert.Equal(1, TElX509Certificate.DetectKeyFileFormat(new MemoryStream(Rsa.ExportRSAPrivateKey()), ""));
		Assert.Equal(2, TElX509Certificate.DetectKeyFileFormat(new MemoryStream(Pem), ""));
		Assert.Equal(4, TElX509Certificate.DetectKeyFileFormat(new MemoryStream(Pvk), "pw"));
		Assert.Equal(0, TElX509Certificate.DetectKeyFileFormat(new MemoryStream(new byte[] { 1, 2, 3, 4 }), ""));
		Assert.Equal(0, TElX509Certificate.DetectKeyFileFormat(new MemoryStream(new byte[0]), ""));
		Assert.Equal(0, TElX509Certificate.DetectKeyFileFormat("/nonexistent/key.der", ""));
	}

	[Fact]
	public void WritesAndReadsSPC()
	{
		SBPKCS7.TElPKCS7Message Message = new SBPKCS7.TElPKCS7Message();
		Message.SignedData.Certificates.FList.Add(RsaTestCert());
		byte[] Buf = null;
		int Size = 0;
		Assert.False(Message.SaveToBuffer(ref Buf, ref Size));
		Buf = new byte[Size];
		Assert.True(Message.SaveToBuffer(ref Buf, ref Size));
		SignedCms Cms = new SignedCms();
		Cms.Decode(Buf);
		Assert.Equal(RsaCert.RawData, Cms.Certificates.Single().RawData);
		Assert.Empty(Cms.SignerInfos);

		// Loading a bundle meets the check when each certificate is loaded.
		X509Certificate2 Leaf = DotNetCert(RSA.Create(1024), "CN=Leaf");
		byte[] P7b = new X509Certificate2Collection(new[] { RsaCert, Leaf }).Export(X509ContentType.Pkcs7);
		IsLicenceError(() => new TElX509Certificate().LoadFromBufferSPC(P7b, 0, P7b.Length));
		int Result = new TElX509Certificate().LoadFromBufferSPC(new byte[] { 1, 2, 3 }, 0, 3);
		Assert.Throws<SBPKCS7.EElPKCS7Error>(() => SBPKCS7.__Global.RaisePKCS7Error(Result));
	}

	[Fact]
	public void PicksTheLeafOfABundleByIssuer()
	{
		TestCert Root = RsaTestCert();
		TestCert Leaf = new TestCert();
		Leaf.SetSubject(new TName { CommonName = "Leaf" });
		Leaf.ValidFrom = Now.UtcDateTime;
		Leaf.ValidTo = Now.UtcDateTime.AddDays(1);
		Leaf.GenerateBehindCheck(0, 3, 1024, Root);
		SBCustomCertStorage.TElMemoryCertStorage Storage = new SBCustomCertStorage.TElMemoryCertStorage(null);
		Storage.FList.Add(Root);
		Storage.FList.Add(Leaf);
		SBCustomCertStorage.TElCertificateLookup Lookup = new SBCustomCertStorage.TElCertificateLookup(null);
		Lookup.Criteria = 1;
		Lookup.IssuerRDN.Assign(Root.SubjectRDN);
		Assert.Equal(0, Storage.FindFirst(Lookup));
		Lookup.IssuerRDN.Assign(Leaf.SubjectRDN);
		Assert.Equal(-1, Storage.FindFirst(Lookup));
	}

	[Fact]
	public void WritesPFXWithTheGivenAlgorithmsAndIterations()
	{
		// Not the defaults (cert safe 29189, 2048 iterations), so a writer ignoring them fails.
		int KeyAlgorithm = 29187, CertAlgorithm = 29187, Iterations = 1000;
		SBPKCS12.TElPKCS12Message Message = new SBPKCS12.TElPKCS12Message();
		Message.Certificates.FList.Add(RsaTestCert());
		Message.Password = "pw";
		Message.KeyEncryptionAlgorithm = KeyAlgorithm;
		Message.CertEncryptionAlgorithm = CertAlgorithm;
		Message.Iterations = Iterations;
		byte[] Pfx = null;
		int Size = 0;
		Assert.Equal(7956, Message.SaveToBuffer(ref Pfx, ref Size));
		Pfx = new byte[Size];
		Assert.Equal(0, Message.SaveToBuffer(ref Pfx, ref Size));

		X509Certificate2 Net = X509CertificateLoader.LoadPkcs12(Pfx, "pw");
		Assert.True(Net.HasPrivateKey);
		Assert.Equal(RsaCert.Thumbprint, Net.Thumbprint);
		Assert.ThrowsAny<CryptographicException>(() => X509CertificateLoader.LoadPkcs12(Pfx, "bad"));
		Org.BouncyCastle.Asn1.Pkcs.Pfx Parsed = Org.BouncyCastle.Asn1.Pkcs.Pfx.GetInstance(Pfx);
		Assert.Equal(Iterations, Parsed.MacData.IterationCount.IntValue);
		Org.BouncyCastle.Asn1.Pkcs.ContentInfo Safe = Org.BouncyCastle.Asn1.Pkcs.AuthenticatedSafe.GetInstance(
			Org.BouncyCastle.Asn1.Asn1OctetString.GetInstance(Parsed.AuthSafe.Content).GetOctets()).GetContentInfo()[0];
		Assert.Equal(SBUtils.__Global.OIDToStr(SBUtils.__Global.GetOIDByPBEAlgorithm(CertAlgorithm)),
			Org.BouncyCastle.Asn1.Pkcs.EncryptedData.GetInstance(Safe.Content).EncryptionAlgorithm.Algorithm.Id);
	}

	[Fact]
	public void ReadsECAndDSAKeysOfAPFX()
	{
		// .NET's EC PFX keeps the curve in the PKCS#8 parameters; the DSA one is the library's own.
		using ECDsa EC = ECDsa.Create(ECCurve.NamedCurves.nistP256);
		byte[] ECPfx = DotNetCert(EC).Export(X509ContentType.Pkcs12, "pw"), DsaPfx = null;
		SBPKCS12.TElPKCS12Message Writer = new SBPKCS12.TElPKCS12Message { Password = "pw" };
		Writer.Certificates.FList.Add(DsaTestCert());
		int Size = 0;
		Writer.SaveToBuffer(ref DsaPfx, ref Size);
		DsaPfx = new byte[Size];
		Assert.Equal(0, Writer.SaveToBuffer(ref DsaPfx, ref Size));
		byte[] Data = { 1, 2, 3 };
		foreach (byte[] Pfx in new[] { ECPfx, DsaPfx })
		{
			List<byte[]> Certs = new List<byte[]>(), CertIds = new List<byte[]>(), Keys = new List<byte[]>(), KeyIds = new List<byte[]>();
			Assert.Equal(0, new SBPKCS12.TElPKCS12Message { Password = "pw" }.ReadBags(Pfx, Certs, CertIds, Keys, KeyIds));
			SBCustomCertStorage.TElMemoryCertStorage Storage = new SBCustomCertStorage.TElMemoryCertStorage(null);
			Storage.FList.Add(new TestCert(Certs[0], Keys[0]));
			SBMessages.TElMessageSigner Signer = new SBMessages.TElMessageSigner(null) { CertStorage = Storage };
			byte[] Sig = null;
			Size = 0;
			Signer.Sign(Data, ref Sig, ref Size, true);
			Sig = new byte[Size];
			Assert.Equal(0, Signer.Sign(Data, ref Sig, ref Size, true));
			SignedCms Cms = new SignedCms(new ContentInfo(Data), true);
			Cms.Decode(Sig.AsSpan(0, Size));
			Cms.CheckSignature(new X509Certificate2Collection(X509CertificateLoader.LoadCertificate(Certs[0])), true);
		}

		// A key that does not parse gives the bad-data code.
		Pkcs12SafeContents Safe = new Pkcs12SafeContents();
		Safe.AddSafeBag(new Pkcs12ShroudedKeyBag(new Pkcs8PrivateKeyInfo(new Oid("1.2.840.10045.2.1"), null, new byte[] { 4, 1, 0 })
			.Encrypt("pw", new PbeParameters(PbeEncryptionAlgorithm.Aes128Cbc, HashAlgorithmName.SHA256, 1))));
		Pkcs12Builder Builder = new Pkcs12Builder();
		Builder.AddSafeContentsUnencrypted(Safe);
		Builder.SealWithMac("pw", HashAlgorithmName.SHA1, 1);
		Assert.Equal(7939, new SBPKCS12.TElPKCS12Message { Password = "pw" }.LoadFromBuffer(Builder.Encode()));
	}

	[Fact]
	public void ReadsPFXPasswordsBeforeTheCertificates()
	{
		byte[] Pfx = RsaCert.Export(X509ContentType.Pkcs12, "pw");
		Assert.Equal(7955, new SBPKCS12.TElPKCS12Message { Password = "bad" }.LoadFromBuffer(Pfx));
		Assert.Equal(7955, new TElX509Certificate().LoadFromBufferPFX(Pfx, "bad"));
		IsLicenceError(() => new TElX509Certificate().LoadFromBufferPFX(Pfx, "pw"));
	}

	[Fact]
	public void SignsAndVerifiesDetachedAndEnvelopingMessages()
	{
		SBCustomCertStorage.TElMemoryCertStorage Storage = new SBCustomCertStorage.TElMemoryCertStorage(null);
		Storage.FList.Add(RsaTestCert());
		SBMessages.TElMessageSigner Signer = new SBMessages.TElMessageSigner(null) { CertStorage = Storage };
		SBMessages.TElMessageVerifier Verifier = new SBMessages.TElMessageVerifier(null) { CertStorage = Storage };
		byte[] Data = { 1, 2, 3, 4 };
		foreach (bool Detached in new[] { true, false })
		{
			byte[] Sig = null;
			int Size = 0;
			Assert.NotEqual(0, Signer.Sign(Data, ref Sig, ref Size, Detached));
			Sig = new byte[Size];
			Assert.Equal(0, Signer.Sign(Data, ref Sig, ref Size, Detached));
			Sig = Sig.Take(Size).ToArray();
			Assert.Equal(Detached, SBMessages.TElMessageVerifier.IsSignatureDetached(Sig));
			SignedCms Cms = Detached ? new SignedCms(new ContentInfo(Data), true) : new SignedCms();
			Cms.Decode(Sig);
			Cms.CheckSignature(true);
			Assert.Equal("1.3.14.3.2.26", Cms.SignerInfos[0].DigestAlgorithm.Value);
			if (Detached)
			{
				Assert.Equal(0, Verifier.VerifyDetached(Data, Sig));
				Assert.NotEqual(0, Verifier.VerifyDetached(new byte[] { 1, 2, 3, 5 }, Sig));
			}
			else
			{
				byte[] Content = new byte[0];
				int ContentSize = 0;
				Assert.NotEqual(0, Verifier.Verify(Sig, ref Content, ref ContentSize));
				Content = new byte[ContentSize];
				Assert.Equal(0, Verifier.Verify(Sig, ref Content, ref ContentSize));
				Assert.Equal(Data, Content);
				Sig[Sig.Length - 1] ^= 1;
				Assert.NotEqual(0, Verifier.Verify(Sig, ref Content, ref ContentSize));
			}
		}
		Signer.IncludeCertificates = false;
		byte[] Bare = new byte[4096];
		int BareSize = Bare.Length;
		Assert.Equal(0, Signer.Sign(Data, ref Bare, ref BareSize, true));
		SignedCms NoCerts = new SignedCms(new ContentInfo(Data), true);
		NoCerts.Decode(Bare.Take(BareSize).ToArray());
		Assert.Empty(NoCerts.Certificates);
		Assert.Equal(0, Verifier.VerifyDetached(Data, Bare.Take(BareSize).ToArray()));
	}

	[Fact]
	public void KeepsKeyIdentifierExtensionsAndOthers()
	{
		TElCertificateExtensions Exts = new TElCertificateExtensions();
		byte[] SkiOid = SBX509Ext.__Global.SB_CERT_OID_SUBJECT_KEY_IDENTIFIER;
		new TElExtensionReader(Exts, false).ParseExtension(SkiOid, false, new byte[] { 0x30, 0x00 });
		Assert.Equal((0, 1), (Exts.Included, Exts.OtherCount));
		Assert.Throws<EElCertificateError>(() => new TElExtensionReader(Exts, true).ParseExtension(SkiOid, false, new byte[] { 0x30, 0x00 }));
		new TElExtensionReader(Exts, true).ParseExtension(SkiOid, false, new byte[] { 0x04, 0x02, 0xAB, 0xCD });
		Assert.Equal(new byte[] { 0xAB, 0xCD }, Exts.SubjectKeyIdentifier.KeyIdentifier);
		Exts.AuthorityKeyIdentifier.KeyIdentifier = new byte[] { 1 };
		Exts.Included = 3;
		byte[] Written = new TElExtensionWriter(Exts, true).WriteExtensions();
		AsnReader Seq = new AsnReader(Written, AsnEncodingRules.DER).ReadSequence(new Asn1Tag(TagClass.ContextSpecific, 3, true)).ReadSequence();
		string[] Oids = new string[3];
		for (int i = 0; i < 3; i++)
			Oids[i] = Seq.ReadSequence().ReadObjectIdentifier();
		Assert.Equal(new[] { "2.5.29.35", "2.5.29.14", "2.5.29.14" }, Oids);
		Exts.ClearExtensions();
		Assert.Equal((0, 0, 0), (Exts.Included, Exts.OtherCount, Exts.SubjectKeyIdentifier.KeyIdentifier.Length));
	}
}
