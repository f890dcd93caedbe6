/*
 * Checks algorithm identifiers, distinguished names, key materials and signature classes against
 * .NET and BouncyCastle. Identifiers are parsed from what .NET writes, saved and reloaded field by
 * field, and encoded as the standards require. Names are saved back byte for byte. Keys are
 * generated, exported and imported, and signatures made on one side are verified on the other. The
 * static helpers wrap the library's two-call buffer convention: a first call reports the size and
 * a second call fills a buffer of that size.
 */
using System;
using System.Formats.Asn1;
using System.Linq;
using System.Numerics;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Nist;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;
using SBASN1Tree;
using SBAlgorithmIdentifier;
using SBPublicKeyCrypto;
using SBRDN;
using Xunit;

namespace Security.Tests
{
	public class PublicKeyTests
	{
		/// <summary>
		/// The message every signature test signs, and the one every TheirVerify checks whatever
		/// bytes it was given.
		/// </summary>
		static readonly byte[] Data = "The quick brown fox"u8.ToArray();

		/// <summary>
		/// LoadFromBuffer parses into a root container, and the parsed top-level element is its
		/// field 0.
		/// </summary>
		static TElASN1ConstrainedTag Element(byte[] Der)
		{
			TElASN1ConstrainedTag Root = new TElASN1ConstrainedTag();
			Assert.True(Root.LoadFromBuffer(Der));
			return (TElASN1ConstrainedTag)Root.GetField(0);
		}

		/// <summary>
		/// Also checks the convention itself: the first call must fail and set Size, and the second
		/// must succeed.
		/// </summary>
		static byte[] Save(TElAlgorithmIdentifier Id)
		{
			byte[] Buf = null;
			int Size = 0;
			Assert.False(Id.SaveToBuffer(ref Buf, ref Size));
			Assert.True(Id.SaveToBuffer(ref Buf, ref Size));
			return Buf;
		}

		/// <summary>
		/// The results of SaveSecret are ignored. The Resize to the reported Size between the calls
		/// is what lets the second call fit. Public below does the same with SavePublic.
		/// </summary>
		static byte[] Secret(TElPublicKeyMaterial Key)
		{
			byte[] Buf = null;
			int Size = 0;
			Key.SaveSecret(ref Buf, 0, ref Size);
			Array.Resize(ref Buf, Size);
			Key.SaveSecret(ref Buf, 0, ref Size);
			return Buf;
		}

		static byte[] Public(TElPublicKeyMaterial Key)
		{
			byte[] Buf = null;
			int Size = 0;
			Key.SavePublic(ref Buf, 0, ref Size);
			Array.Resize(ref Buf, Size);
			Key.SavePublic(ref Buf, 0, ref Size);
			return Buf;
		}

		/// <summary>
		/// After the second call, the second Resize trims the buffer to the length that call
		/// reports.
		/// </summary>
		static byte[] Sign(TElPublicKeyCrypto Crypto, byte[] Input)
		{
			byte[] Buf = null;
			int Size = 0;
			Crypto.SignDetached(Input, 0, Input.Length, ref Buf, 0, ref Size);
			Array.Resize(ref Buf, Size);
			Crypto.SignDetached(Input, 0, Input.Length, ref Buf, 0, ref Size);
			Array.Resize(ref Buf, Size);
			return Buf;
		}

		static TSBPublicKeyVerificationResult Verify(TElPublicKeyCrypto Crypto, byte[] Input, byte[] Signature)
		{
			return Crypto.VerifyDetached(Input, 0, Input.Length, Signature, 0, Signature.Length);
		}

		/// <summary>
		/// Clones first, so the caller's signature is untouched, then flips the low bit of the
		/// middle byte.
		/// </summary>
		static byte[] Flip(byte[] Signature)
		{
			byte[] Result = (byte[])Signature.Clone();
			Result[Result.Length / 2] ^= 1;
			return Result;
		}

		/// <summary>
		/// A PKCS#10 request is a SEQUENCE of request info, signature algorithm and signature, so
		/// field 1 is the algorithm identifier.
		/// </summary>
		static TElAlgorithmIdentifier SignatureAlgorithm(byte[] Request)
		{
			return TElAlgorithmIdentifier.CreateFromTag((TElASN1ConstrainedTag)Element(Request).GetField(1));
		}

		static TElRSAKeyMaterial LoadRSA(RSA Key)
		{
			TElRSAKeyMaterial Result = new TElRSAKeyMaterial();
			// The private key is exported twice, once for the bytes and once for their length.
			Result.LoadSecret(Key.ExportRSAPrivateKey(), 0, Key.ExportRSAPrivateKey().Length);
			return Result;
		}

		[Fact]
		public void LoadsIdentifiersThatDotNetWrites()
		{
			using RSA Rsa = RSA.Create(1024);
			TElRSAAlgorithmIdentifier Pkcs1 = Assert.IsType<TElRSAAlgorithmIdentifier>(SignatureAlgorithm(
				new CertificateRequest("CN=a", Rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1).CreateSigningRequest()));
			// Checks code, hash and signature flag in one tuple; 28932 is the code the SHA-256 OID
			// maps to.
			Assert.Equal((8, 28932, true), (Pkcs1.Algorithm, Pkcs1.HashAlgorithm, Pkcs1.IsSignatureAlgorithm));
			TElRSAPSSAlgorithmIdentifier Pss = Assert.IsType<TElRSAPSSAlgorithmIdentifier>(SignatureAlgorithm(
				new CertificateRequest("CN=a", Rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pss).CreateSigningRequest()));
			// .NET's PSS request uses a salt equal to the SHA-256 length, 32, MGF1 with the same
			// hash, and trailer 1, and the parsed identifier must report all four.
			Assert.Equal((11, 28932, 32, 28932, 1), (Pss.Algorithm, Pss.HashAlgorithm, Pss.SaltSize, Pss.MGFHashAlgorithm, Pss.TrailerField));
			using ECDsa Ec = ECDsa.Create(ECCurve.NamedCurves.nistP256);
			TElECDSAAlgorithmIdentifier Ecdsa = Assert.IsType<TElECDSAAlgorithmIdentifier>(SignatureAlgorithm(
				new CertificateRequest("CN=a", Ec, HashAlgorithmName.SHA384).CreateSigningRequest()));
			Assert.Equal((19, 28933), (Ecdsa.Algorithm, Ecdsa.SignatureHashAlgorithm));
			// Field 0 of a SubjectPublicKeyInfo is its algorithm. Here it names the curve by OID,
			// so SpecifiedCurve is false.
			TElECAlgorithmIdentifier Key = Assert.IsType<TElECAlgorithmIdentifier>(
				TElAlgorithmIdentifier.CreateFromTag((TElASN1ConstrainedTag)Element(Ec.ExportSubjectPublicKeyInfo()).GetField(0)));
			Assert.Equal((byte[])SBConstants.__Global.SB_OID_EC_SECP256R1, Key.Curve);
			Assert.False(Key.SpecifiedCurve);
			// An unknown OID with no parameters throws EElAlgorithmIdentifierError instead of
			// producing an identifier.
			Assert.Throws<EElAlgorithmIdentifierError>(() => TElAlgorithmIdentifier.CreateFromTag(Element(Convert.FromHexString("300506032A0304"))));
		}

		// An identifier of the kind Code names, with every field it carries set to a value other than its default.
		internal static TElAlgorithmIdentifier Filled(int Code)
		{
			// Kinds no case matches keep their defaults. An ECDSA identifier gets a hash only for
			// code 22, the ecdsa-with-Specified form, whose parameters carry one.
			TElAlgorithmIdentifier Id = TElAlgorithmIdentifier.CreateByAlgorithm(Code);
			switch (Id)
			{
				case TElRSAPSSAlgorithmIdentifier Pss:
					(Pss.HashAlgorithm, Pss.SaltSize, Pss.MGFHashAlgorithm, Pss.TrailerField) = (28934, 48, 28932, 2);
					break;
				case TElRSAOAEPAlgorithmIdentifier Oaep:
					(Oaep.HashAlgorithm, Oaep.MGFHashAlgorithm, Oaep.StrLabel) = (28932, 28933, "label");
					break;
				case TElDSAAlgorithmIdentifier Dsa:
					(Dsa.P, Dsa.Q, Dsa.G) = (new byte[] { 0x80, 1 }, new byte[] { 3 }, new byte[] { 2 });
					break;
				case TElDHAlgorithmIdentifier Dh:
					(Dh.P, Dh.Q, Dh.G) = (new byte[] { 0xF1, 7 }, new byte[] { 5 }, new byte[] { 2 });
					break;
				case TElECAlgorithmIdentifier Ec:
					Ec.Curve = SBConstants.__Global.SB_OID_EC_SECP384R1;
					break;
				case TElECDSAAlgorithmIdentifier Ecdsa when Code == 22:
					Ecdsa.HashAlgorithm = 28933;
					break;
			}
			return Id;
		}

		[Theory]
		[InlineData(8)]
		[InlineData(11)]
		[InlineData(12)]
		[InlineData(4)]
		[InlineData(6)]
		[InlineData(21)]
		[InlineData(16)]
		[InlineData(22)]
		public void IdentifiersKeepEveryFieldThroughSaveAndLoad(int Code)
		{
			// Compares every public property by reflection, so a property that Save drops or
			// CreateFromTag misreads fails, including any property added later.
			TElAlgorithmIdentifier Id = Filled(Code);
			TElAlgorithmIdentifier Back = TElAlgorithmIdentifier.CreateFromTag(Element(Save(Id)));
			Assert.IsType(Id.GetType(), Back);
			foreach (var Property in Id.GetType().GetProperties())
				Assert.Equal(Property.GetValue(Id), Property.GetValue(Back));
		}

		[Fact]
		public void EncodesParametersAsTheStandardsSay()
		{
			TElRSAPSSAlgorithmIdentifier Pss = new TElRSAPSSAlgorithmIdentifier();
			// Default PSS values are omitted, which leaves an empty parameter SEQUENCE.
			// Non-default ones must equal BouncyCastle's DER, where trailer 1 is written out.
			Assert.Equal(Convert.FromHexString("300D06092A864886F70D01010A3000"), Save(Pss));
			(Pss.HashAlgorithm, Pss.MGFHashAlgorithm, Pss.SaltSize) = (28932, 28932, 32);
			AlgorithmIdentifier Sha256 = new AlgorithmIdentifier(NistObjectIdentifiers.IdSha256, DerNull.Instance);
			Assert.Equal(new AlgorithmIdentifier(PkcsObjectIdentifiers.IdRsassaPss, new RsassaPssParameters(Sha256,
				new AlgorithmIdentifier(PkcsObjectIdentifiers.IdMgf1, Sha256), new DerInteger(32), new DerInteger(1))).GetDerEncoded(), Save(Pss));
			// ecdsa-with-Specified names its hash in a SEQUENCE; dsa-with-sha1 and the RSA signatures carry no domain.
			TElECDSAAlgorithmIdentifier Ecdsa = (TElECDSAAlgorithmIdentifier)TElAlgorithmIdentifier.CreateByAlgorithm(22);
			Ecdsa.HashAlgorithm = 28933;
			Assert.Equal(Convert.FromHexString("3016 06072A8648CE3D0403 300B 0609608648016503040202".Replace(" ", "")), Save(Ecdsa));
			// Although P, Q and G are set, code 5 writes only the OID, while code 8 writes a NULL
			// parameter. CreateByAlgorithm returns null for the unknown code 32767.
			TElDSAAlgorithmIdentifier Dsa = (TElDSAAlgorithmIdentifier)TElAlgorithmIdentifier.CreateByAlgorithm(5);
			(Dsa.P, Dsa.Q, Dsa.G) = (new byte[] { 7 }, new byte[] { 3 }, new byte[] { 2 });
			Assert.Equal(Convert.FromHexString("300906072A8648CE380403"), Save(Dsa));
			Assert.Equal(Convert.FromHexString("300D06092A864886F70D01010B0500"), Save(TElAlgorithmIdentifier.CreateByAlgorithm(8)));
			Assert.Null(TElAlgorithmIdentifier.CreateByAlgorithm(32767));
		}

		[Fact]
		public void ParameterCodecsMatchBouncyCastle()
		{
			// One shared codec instance writes and reads both PSS and OAEP parameters.
			TElRSAKeyMaterial.MetaClass Codec = TElRSAKeyMaterial.MetaClass.Instance;
			AlgorithmIdentifier Sha384 = new AlgorithmIdentifier(NistObjectIdentifiers.IdSha384, DerNull.Instance);
			AlgorithmIdentifier Mgf = new AlgorithmIdentifier(PkcsObjectIdentifiers.IdMgf1, new AlgorithmIdentifier(NistObjectIdentifiers.IdSha256, DerNull.Instance));
			byte[] Pss = new RsassaPssParameters(Sha384, Mgf, new DerInteger(48), new DerInteger(1)).GetDerEncoded();
			Assert.Equal(Pss, Codec.WritePSSParams(28933, 48, 28932, 1));
			int Hash = 0, Salt = 0, MGF = 0, MGFHash = 0, Trailer = 0;
			Assert.True(Codec.ReadPSSParams(Pss, 0, Pss.Length, ref Hash, ref Salt, ref MGF, ref MGFHash, ref Trailer));
			// Reading also reports the mask generation function as 0x201, which WritePSSParams
			// never takes as an argument.
			Assert.Equal((28933, 48, 0x201, 28932, 1), (Hash, Salt, MGF, MGFHash, Trailer));
			byte[] Oaep = new RsaesOaepParameters(Sha384, Mgf, new AlgorithmIdentifier(PkcsObjectIdentifiers.IdPSpecified,
				new DerOctetString("lbl"u8.ToArray()))).GetDerEncoded();
			Assert.Equal(Oaep, Codec.WriteOAEPParams(28933, 28932, "lbl"));
			string Label = null;
			Assert.True(Codec.ReadOAEPParams(Oaep, 0, Oaep.Length, ref Hash, ref MGFHash, ref Label));
			Assert.Equal((28933, 28932, "lbl"), (Hash, MGFHash, Label));
			// An empty SEQUENCE yields the defaults. For PSS that is hash 28929, salt 20, trailer
			// 1 and MGF hash 28929. For OAEP it is 28929 for both hashes and an empty label.
			byte[] Empty = { 0x30, 0 };
			Assert.True(Codec.ReadPSSParams(Empty, 0, 2, ref Hash, ref Salt, ref MGF, ref MGFHash, ref Trailer));
			Assert.Equal((28929, 20, 0x201, 28929, 1), (Hash, Salt, MGF, MGFHash, Trailer));
			Assert.True(Codec.ReadOAEPParams(Empty, 0, 2, ref Hash, ref MGFHash, ref Label));
			Assert.Equal((28929, 28929, ""), (Hash, MGFHash, Label));
			// An unknown hash or a field out of place is refused.
			byte[] BadHash = Convert.FromHexString("3009A0073005060329000105");
			Assert.False(Codec.ReadPSSParams(BadHash, 0, BadHash.Length, ref Hash, ref Salt, ref MGF, ref MGFHash, ref Trailer));
			byte[] BadField = Convert.FromHexString("3005A403020101");
			Assert.False(Codec.ReadOAEPParams(BadField, 0, BadField.Length, ref Hash, ref MGFHash, ref Label));
		}

		[Theory]
		[InlineData("CN=a, O=b", 2)]
		[InlineData("3027 311A 300A 0603550403 1303 616263 300C 060355040B 0C05 64C3A96667 3109 3007 0603550403 3000", 3)]
		public void NamesLoadAndSaveByteForByte(string Name, int Count)
		{
			// Either a name .NET encodes, or DER with a two-valued RDN and a constructed value.
			byte[] Raw = Name.Contains('=') ? new X500DistinguishedName(Name).RawData : Convert.FromHexString(Name.Replace(" ", ""));
			TElRelativeDistinguishedName Rdn = new TElRelativeDistinguishedName();
			Assert.True(Rdn.LoadFromTag(Element(Raw), false));
			Assert.Equal(Count, Rdn.Count);
			TElASN1ConstrainedTag Out = new TElASN1ConstrainedTag();
			Assert.True(Rdn.SaveToTag(Out));
			byte[] Saved = null;
			int Size = 0;
			Out.SaveToBuffer(ref Saved, ref Size);
			Out.SaveToBuffer(ref Saved, ref Size);
			// Saving must reproduce the input exactly, including the SET order of the two-valued
			// RDN and the empty constructed value.
			Assert.Equal(Raw, Saved);
			TElRelativeDistinguishedName Copy = new TElRelativeDistinguishedName();
			Copy.Assign(Rdn);
			Assert.True(SBMessages.__Global.CompareRDN(Rdn, Copy));
			// Changing only the last value must make CompareRDN report a difference.
			Copy[Count - 1] = "zz"u8.ToArray();
			Assert.False(SBMessages.__Global.CompareRDN(Rdn, Copy));
		}

		[Fact]
		public void NameEntriesWithoutTagAreWrittenAsStringsOrVerbatim()
		{
			TElRelativeDistinguishedName Rdn = new TElRelativeDistinguishedName();
			// With tag 0 the saver picks the string type. The common name comes out as
			// PrintableString (0x13) and the email as IA5String (0x16), while bytes that already
			// form a SEQUENCE are written as they are.
			Rdn.Add(SBUtils.__Global.SB_CERT_OID_COMMON_NAME, "a"u8.ToArray(), 0);
			Rdn.Add(SBUtils.__Global.SB_CERT_OID_EMAIL, "x@y"u8.ToArray(), 0);
			Rdn.Add(SBUtils.__Global.SB_CERT_OID_ORGANIZATION, Convert.FromHexString("300302016F"), 0);
			TElASN1ConstrainedTag Out = new TElASN1ConstrainedTag();
			Rdn.SaveToTag(Out);
			// Out holds one SET per entry. Field 0 of each SET is the attribute SEQUENCE, whose
			// field 1 is the value.
			TElASN1ConstrainedTag[] Attrs = Enumerable.Range(0, 3).Select(I => (TElASN1ConstrainedTag)((TElASN1ConstrainedTag)Out.GetField(I)).GetField(0)).ToArray();
			Assert.True(Attrs[0].GetField(1).CheckType(0x13, false));
			Assert.True(Attrs[1].GetField(1).CheckType(0x16, false));
			TElRelativeDistinguishedName Back = new TElRelativeDistinguishedName();
			byte[] Saved = null;
			int Size = 0;
			Out.SaveToBuffer(ref Saved, ref Size);
			Out.SaveToBuffer(ref Saved, ref Size);
			Assert.True(Back.LoadFromTag(Element(Saved), false));
			// On reload the verbatim value comes back unchanged and is reported with tag 0.
			Assert.Equal(Convert.FromHexString("300302016F"), Back[2]);
			Assert.Equal(0, Back.get_Tags(2));
		}

		[Fact]
		public void GeneratedKeysSaveInTheFormsDotNetReads()
		{
			TElRSAKeyMaterial Rsa = new TElRSAKeyMaterial();
			Rsa.Generate(1024);
			Assert.Equal(1024, Rsa.Bits);
			using (RSA Net = RSA.Create())
			{
				// The secret is PKCS#1, so .NET imports it directly and must see the same modulus.
				Net.ImportRSAPrivateKey(Secret(Rsa), out _);
				Assert.Equal(Rsa.PublicModulus, Net.ExportParameters(false).Modulus);
			}
			TElECKeyMaterial Ec = new TElECKeyMaterial();
			Ec.CurveOID = SBConstants.__Global.SB_OID_EC_SECP256R1;
			// Generate gets 0 once CurveOID is set, and the 256-bit result shows the size comes
			// from the curve.
			Ec.Generate(0);
			using (ECDsa Net = ECDsa.Create())
			{
				Net.ImportECPrivateKey(Secret(Ec), out _);
				Assert.Equal(256, Net.KeySize);
			}
			TElDSAKeyMaterial Dsa = new TElDSAKeyMaterial();
			Dsa.Generate(1024);
			AsnReader Seq = new AsnReader(Secret(Dsa), AsnEncodingRules.DER).ReadSequence();
			// The secret holds exactly six integers: version, p, q, g, y, x. So y = g^x mod p is
			// V[4] = ModPow(V[3], V[5], V[1]), tying the public value to the private one.
			BigInteger[] V = Enumerable.Range(0, 6).Select(I => Seq.ReadInteger()).ToArray();
			Assert.False(Seq.HasData);
			Assert.Equal(V[4], BigInteger.ModPow(V[3], V[5], V[1]));
			Assert.True(Dsa.Valid);
			TElDHKeyMaterial Dh = new TElDHKeyMaterial();
			Dh.Generate(1024);
			Assert.Equal(1024, Dh.Bits);
			TElDHKeyMaterial DhBack = new TElDHKeyMaterial();
			// Reloading the DH secret must give a valid key with the same Y.
			DhBack.LoadSecret(Secret(Dh), 0, Secret(Dh).Length);
			Assert.True(DhBack.Valid);
			Assert.Equal(Dh.Y, DhBack.Y);
		}

		[Fact]
		public void LoadsKeysThatDotNetExports()
		{
			using RSA Net = RSA.Create(1024);
			TElRSAKeyMaterial Key = LoadRSA(Net);
			Assert.Equal(Net.ExportParameters(false).Modulus, Key.PublicModulus);
			// Without RawPublicKey the public form is SubjectPublicKeyInfo; with it, the public
			// form is a bare PKCS#1 RSAPublicKey.
			Assert.Equal(Net.ExportSubjectPublicKeyInfo(), Public(Key));
			Key.RawPublicKey = true;
			Assert.Equal(Net.ExportRSAPublicKey(), Public(Key));
			TElRSAKeyMaterial PublicOnly = new TElRSAKeyMaterial();
			PublicOnly.RawPublicKey = true;
			PublicOnly.LoadPublic(Net.ExportRSAPublicKey(), 0, Net.ExportRSAPublicKey().Length);
			// Loaded from a public key only, the material has no secret, and the Secret helper
			// comes back empty.
			Assert.False(PublicOnly.SecretKey);
			Assert.Empty(Secret(PublicOnly));
			Assert.Equal(Secret(Key), Secret(Key.Clone()));
			// An encrypted PEM key through the factory.
			byte[] Pem = null;
			int PemSize = -1;
			Assert.True(SBPEM.__Global.Encode(Net.ExportRSAPrivateKey(), ref Pem, ref PemSize, "RSA PRIVATE KEY", true, "pw"));
			// The factory recognises the encrypted PEM, decrypts it with "pw" and returns RSA
			// material with its secret. Raw EC DER is recognised with its curve, and an empty
			// SEQUENCE throws.
			TElPublicKeyCryptoFactory Factory = new TElPublicKeyCryptoFactory(null);
			Assert.True(Assert.IsType<TElRSAKeyMaterial>(Factory.CreateKeyInstance(Pem, 0, PemSize, "pw")).SecretKey);
			using ECDsa NetEc = ECDsa.Create(ECCurve.NamedCurves.nistP384);
			TElECKeyMaterial Ec = Assert.IsType<TElECKeyMaterial>(Factory.CreateKeyInstance(NetEc.ExportECPrivateKey(), 0, NetEc.ExportECPrivateKey().Length, ""));
			Assert.Equal((byte[])SBConstants.__Global.SB_OID_EC_SECP384R1, Ec.CurveOID);
			Assert.ThrowsAny<Exception>(() => Factory.CreateKeyInstance(new byte[] { 0x30, 0 }, 0, 2, ""));
			// A private key from n, e, p and q alone, d derived.
			RSAParameters P = Net.ExportParameters(true);
			byte[] Out = null;
			int OutSize = 0;
			// The private exponent is passed with length 0, so d must be derived from e, p and q.
			// The first call, with a null buffer, only sizes Out.
			Assert.False(Key.EncodePrivateKey(P.Modulus, 0, P.Modulus.Length, P.Exponent, 0, P.Exponent.Length, P.Exponent, 0, 0,
				P.P, 0, P.P.Length, P.Q, 0, P.Q.Length, ref Out, 0, ref OutSize));
			Out = new byte[OutSize];
			Assert.True(Key.EncodePrivateKey(P.Modulus, 0, P.Modulus.Length, P.Exponent, 0, P.Exponent.Length, P.Exponent, 0, 0,
				P.P, 0, P.P.Length, P.Q, 0, P.Q.Length, ref Out, 0, ref OutSize));
			using RSA Rebuilt = RSA.Create();
			Rebuilt.ImportRSAPrivateKey(Out, out _);
			// A signature from the rebuilt key verifies under the original key, so the derived
			// private key is equivalent.
			Assert.True(Net.VerifyData(Data, Rebuilt.SignData(Data, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
		}

		[Theory]
		[InlineData("RSA")]
		[InlineData("PSS20")]
		[InlineData("PSS32")]
		[InlineData("DSA")]
		[InlineData("ECDSA")]
		public void SignaturesInteroperate(string Kind)
		{
			// Each case pairs a library signer with a .NET or BouncyCastle signer and verifier
			// over the same key pair.
			TElPublicKeyCrypto Crypto;
			Func<byte[], byte[]> TheirSign;
			Func<byte[], bool> TheirVerify;
			using RSA Rsa = RSA.Create(1024);
			using DSA Dsa = DSA.Create(1024);
			using ECDsa Ec = ECDsa.Create(ECCurve.NamedCurves.nistP256);
			TElPublicKeyCryptoFactory Factory = new TElPublicKeyCryptoFactory(null);
			switch (Kind)
			{
				case "RSA":
					Crypto = Factory.CreateInstance(8);
					Crypto.KeyMaterial = LoadRSA(Rsa);
					TheirSign = D => Rsa.SignData(D, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
					TheirVerify = S => Rsa.VerifyData(Data, S, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
					break;
				case "PSS20":
					// .NET's PSS uses a salt as long as the hash, 20 bytes for SHA-1, which code
					// 11 must match by default.
					Crypto = Factory.CreateInstance(11);
					Crypto.KeyMaterial = LoadRSA(Rsa);
					TheirSign = D => Rsa.SignData(D, HashAlgorithmName.SHA1, RSASignaturePadding.Pss);
					TheirVerify = S => Rsa.VerifyData(Data, S, HashAlgorithmName.SHA1, RSASignaturePadding.Pss);
					break;
				case "PSS32":
					// The salt of 32 is set on the key material, not on the crypto object.
					// BouncyCastle's PssSigner is used because .NET ties the PSS salt to the hash
					// length.
					Crypto = new TElRSAPublicKeyCrypto(null) { CryptoType = TSBRSAPublicKeyCryptoType.rsapktPSS };
					TElRSAKeyMaterial Key = LoadRSA(Rsa);
					Key.SaltSize = 32;
					Crypto.KeyMaterial = Key;
					var Pair = DotNetUtilities.GetRsaKeyPair(Rsa.ExportParameters(true));
					TheirSign = D =>
					{
						PssSigner Signer = new PssSigner(new RsaEngine(), new Sha1Digest(), 32);
						Signer.Init(true, Pair.Private);
						Signer.BlockUpdate(D, 0, D.Length);
						return Signer.GenerateSignature();
					};
					TheirVerify = S =>
					{
						PssSigner Signer = new PssSigner(new RsaEngine(), new Sha1Digest(), 32);
						Signer.Init(false, Pair.Public);
						Signer.BlockUpdate(Data, 0, Data.Length);
						return Signer.VerifySignature(S);
					};
					break;
				case "DSA":
					Crypto = Factory.CreateInstance(5);
					TElDSAKeyMaterial DsaKey = new TElDSAKeyMaterial();
					DSAParameters Dp = Dsa.ExportParameters(true);
					// WriteDSA is called twice, once for the bytes and once for their length.
					DsaKey.LoadSecret(WriteDSA(Dp), 0, WriteDSA(Dp).Length);
					Crypto.KeyMaterial = DsaKey;
					TheirSign = D => Dsa.SignData(D, HashAlgorithmName.SHA1, DSASignatureFormat.Rfc3279DerSequence);
					TheirVerify = S => Dsa.VerifyData(Data, S, HashAlgorithmName.SHA1, DSASignatureFormat.Rfc3279DerSequence);
					break;
				default:
					Crypto = Factory.CreateInstance(18);
					Crypto.KeyMaterial = Factory.CreateKeyInstance(Ec.ExportECPrivateKey(), 0, Ec.ExportECPrivateKey().Length, "");
					TheirSign = D => Ec.SignData(D, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
					TheirVerify = S => Ec.VerifyData(Data, S, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
					break;
			}
			// Ours must verify under theirs and theirs under ours. A one-bit change must give
			// pkvrInvalidSignature specifically, not another failure result.
			Assert.True(TheirVerify(Sign(Crypto, Data)));
			byte[] Theirs = TheirSign(Data);
			Assert.Equal(TSBPublicKeyVerificationResult.pkvrSuccess, Verify(Crypto, Data, Theirs));
			Assert.Equal(TSBPublicKeyVerificationResult.pkvrInvalidSignature, Verify(Crypto, Data, Flip(Theirs)));
		}

		/// <summary>
		/// The same layout the DSA blob test builds: version 0, then p, q, g, y, x as unsigned
		/// big-endian integers.
		/// </summary>
		static byte[] WriteDSA(DSAParameters P)
		{
			AsnWriter W = new AsnWriter(AsnEncodingRules.DER);
			W.PushSequence();
			W.WriteInteger(0);
			foreach (byte[] V in new[] { P.P, P.Q, P.G, P.Y, P.X })
				W.WriteInteger(new System.Numerics.BigInteger(V, true, true));
			W.PopSequence();
			return W.Encode();
		}

		[Fact]
		public void RSAVerificationFindsTheHashOrTakesItAsInput()
		{
			using RSA Rsa = RSA.Create(1024);
			byte[] Signature = Rsa.SignData(Data, HashAlgorithmName.SHA384, RSASignaturePadding.Pkcs1);
			// No hash given: the one named in the signature's DigestInfo is used.
			TElRSAPublicKeyCrypto Crypto = new TElRSAPublicKeyCrypto(null);
			Crypto.KeyMaterial = LoadRSA(Rsa);
			Assert.Equal(TSBPublicKeyVerificationResult.pkvrSuccess, Verify(Crypto, Data, Signature));
			// Forcing 28932 makes verification use that hash, so the SHA-384 signature fails. With
			// 28933 and InputIsHash, the input is taken as the finished digest.
			Crypto.HashAlgorithm = 28932;
			Assert.Equal(TSBPublicKeyVerificationResult.pkvrInvalidSignature, Verify(Crypto, Data, Signature));
			Crypto.HashAlgorithm = 28933;
			Crypto.InputIsHash = true;
			Assert.Equal(TSBPublicKeyVerificationResult.pkvrSuccess, Verify(Crypto, SHA384.HashData(Data), Signature));
		}

		[Theory]
		[InlineData("1.2.840.10045.3.1.7")]
		[InlineData("1.3.132.0.1")]
		[InlineData("1.3.132.0.26")]
		public void ECKeysOnSpecifiedCurvesAndCompressedPoints(string Curve)
		{
			using ECDsa Net = ECDsa.Create(ECCurve.CreateFromValue(Curve));
			// Exporting explicit parameters makes the SubjectPublicKeyInfo carry the whole curve
			// domain, so the identifier reports SpecifiedCurve.
			ECParameters Explicit = Net.ExportExplicitParameters(false);
			using ECDsa NetExplicit = ECDsa.Create(Explicit);
			TElASN1ConstrainedTag Spki = Element(NetExplicit.ExportSubjectPublicKeyInfo());
			TElECAlgorithmIdentifier Id = (TElECAlgorithmIdentifier)TElAlgorithmIdentifier.CreateFromTag((TElASN1ConstrainedTag)Spki.GetField(0));
			Assert.True(Id.SpecifiedCurve);
			Id.CompressPoints = true;
			TElECKeyMaterial Key = new TElECKeyMaterial();
			Key.LoadParameters(Id);
			// Field 1 is the BIT STRING. Its first content byte counts unused bits, so it is
			// skipped to leave the point.
			byte[] Point = ((TElASN1SimpleTag)Spki.GetField(1)).Content[1..];
			Key.LoadPublic(Point, 0, Point.Length);
			byte[] Compressed = Public(Key);
			// A compressed point is one prefix byte plus the X coordinate, so its length is 1 + X
			// length whatever the curve.
			Assert.Equal(1 + Explicit.Q.X.Length, Compressed.Length);
			TElECKeyMaterial Back = new TElECKeyMaterial();
			Back.LoadParameters(Id);
			Back.LoadPublic(Compressed, 0, Compressed.Length);
			// Net signs with SHA-1 below, and the ECDSA object with code 15 must accept that
			// signature against the key rebuilt from the compressed point.
			TElPublicKeyCrypto Crypto = new TElECDSAPublicKeyCrypto(15, null);
			Crypto.KeyMaterial = Back;
			Assert.Equal(TSBPublicKeyVerificationResult.pkvrSuccess,
				Verify(Crypto, Data, Net.SignData(Data, HashAlgorithmName.SHA1, DSASignatureFormat.Rfc3279DerSequence)));
			// The key writes the same domain back into an identifier.
			TElECAlgorithmIdentifier Written = new TElECAlgorithmIdentifier();
			Back.SaveParameters(Written);
			foreach (string Name in new[] { "FieldType", "M", "K1", "K2", "K3", "P", "A", "B", "N", "H", "Base" })
			{
				object Expected = typeof(TElECAlgorithmIdentifier).GetProperty(Name).GetValue(Id);
				object Actual = typeof(TElECAlgorithmIdentifier).GetProperty(Name).GetValue(Written);
				// Byte-array fields are compared as unsigned big-endian integers, so a leading
				// zero byte on either side does not cause a mismatch.
				if (Expected is byte[])
					(Expected, Actual) = (new BigInteger((byte[])Expected, true, true), new BigInteger((byte[])Actual, true, true));
				Assert.Equal(Expected, Actual);
			}
		}

		[Fact]
		public void BackgroundGenerationYieldsTheKey()
		{
			// Polls every 10 ms until the background token finishes. EndRSAGeneration then follows
			// the two-call pattern, with a null buffer first.
			SBPKIAsync.TElPublicKeyAsyncCalculator Calculator = SBPKIAsync.__Global.GetGlobalAsyncCalculator();
			SBPKIAsync.TElPublicKeyComputationToken Token = Calculator.BeginRSAGeneration(1024);
			while (!Token.Finished)
				System.Threading.Thread.Sleep(10);
			int Size = 0;
			Assert.False(Calculator.EndRSAGeneration(Token, null, 0, ref Size));
			byte[] Buf = new byte[Size];
			Assert.True(Calculator.EndRSAGeneration(Token, Buf, 0, ref Size));
			TElRSAKeyMaterial Key = new TElRSAKeyMaterial();
			Key.LoadSecret(Buf, 0, Size);
			Assert.Equal(1024, Key.Bits);
		}

		[Fact]
		public void EncodeSignatureWritesMinimalPositiveIntegers()
		{
			// R begins with 00 before a byte whose top bit is set, so a positive DER INTEGER keeps
			// exactly that zero byte. AsnWriter builds the reference encoding.
			byte[] R = Convert.FromHexString("00F1020304");
			byte[] S = Convert.FromHexString("0102");
			AsnWriter W = new AsnWriter(AsnEncodingRules.DER);
			W.PushSequence();
			W.WriteIntegerUnsigned(R);
			W.WriteIntegerUnsigned(S);
			W.PopSequence();
			byte[] Blob = new byte[2];
			int Size = 2;
			// Two bytes are too few, so the call fails, leaves Blob as it was and sets Size to the
			// length needed.
			Assert.False(SBDSA.__Global.EncodeSignature(R, S, ref Blob, ref Size));
			Assert.Equal(new byte[2], Blob);
			Blob = new byte[Size];
			Assert.True(SBDSA.__Global.EncodeSignature(R, S, ref Blob, ref Size));
			Assert.Equal(W.Encode(), Blob);
		}
	}
}
