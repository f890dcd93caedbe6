using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Esf;
using Org.BouncyCastle.Asn1.Ess;
using Org.BouncyCastle.Asn1.Ocsp;
using Org.BouncyCastle.Asn1.X509;
using SBCMS;
using SBCRL;
using Xunit;
using BigInteger = Org.BouncyCastle.Math.BigInteger;
using X509Extension = Org.BouncyCastle.Asn1.X509.X509Extension;

namespace Security.Tests
{
	/// <summary>
	/// Round-trip tests for the CMS attribute classes, CRL loading and the OCSP helpers, checked
	/// byte for byte against BouncyCastle encodings of the same structures.
	/// </summary>
	public class CmsTests
	{
		/// <summary>
		/// One CA key signs every CRL, so CRLs from MakeCRL differ only in their number.
		/// </summary>
		static readonly RSA CAKey = RSA.Create(2048);
		static readonly DateTimeOffset IssueTime = new DateTimeOffset(2024, 1, 2, 3, 4, 5, TimeSpan.Zero);
		static readonly DerObjectIdentifier Sha1Oid = new DerObjectIdentifier("1.3.14.3.2.26");

		/// <summary>
		/// Builds a signed CRL with no entries. PKCS#1 v1.5 signing is deterministic, so equal
		/// numbers give identical bytes. thisUpdate is IssueTime and nextUpdate falls a week later.
		/// </summary>
		static byte[] MakeCRL(int Number)
		{
			return new CertificateRevocationListBuilder().Build(new X500DistinguishedName("CN=Test CA"),
				X509SignatureGenerator.CreateForRSA(CAKey, RSASignaturePadding.Pkcs1), new System.Numerics.BigInteger(Number),
				IssueTime.AddDays(7), HashAlgorithmName.SHA256,
				X509AuthorityKeyIdentifierExtension.CreateFromSubjectKeyIdentifier(new byte[] { 1, 2, 3, 4 }), IssueTime);
		}

		/// <summary>
		/// Nothing checks the signature bits here; the tests only compare encodings.
		/// </summary>
		static byte[] MakeBasicOCSPResponse()
		{
			return new BasicOcspResponse(new ResponseData(new ResponderID(new DerOctetString(new byte[] { 1, 2, 3 })),
				new Asn1GeneralizedTime(IssueTime.UtcDateTime), new DerSequence(), null),
				new AlgorithmIdentifier(new DerObjectIdentifier("1.2.840.113549.1.1.11")), new DerBitString(new byte[] { 7, 7 }), null).GetDerEncoded();
		}

		/// <summary>
		/// Uses the two-call pattern. The first call, with a null buffer, must fail and report the
		/// needed size. The second writes into a buffer of exactly that size.
		/// </summary>
		static byte[] SaveCRL(TElCertificateRevocationList CRL)
		{
			byte[] Buffer = null;
			int Size = 0;
			Assert.False(CRL.SaveToBuffer(ref Buffer, ref Size));
			Buffer = new byte[Size];
			Assert.True(CRL.SaveToBuffer(ref Buffer, ref Size));
			return Buffer;
		}

		[Fact]
		public void ContentHintsEncodeAndDecode()
		{
			// These are the OID content bytes without tag and length, matching the OID used in
			// Expected; ContentType holds them raw.
			byte[] IdData = Convert.FromHexString("2A864886F70D010701");
			byte[] Expected = new ContentHints(new DerObjectIdentifier("1.2.840.113549.1.7.1"), new DerUtf8String("abc")).GetDerEncoded();
			TElCMSContentHints Hints = new TElCMSContentHints();
			Hints.ContentDescription = "abc";
			Hints.ContentType = IdData;
			Assert.Equal(Expected, Hints.GetValue());

			Hints = new TElCMSContentHints();
			Hints.SetValue(Expected);
			Assert.Equal("abc", Hints.ContentDescription);
			Assert.Equal(IdData, Hints.ContentType);
			// Bytes that do not parse at all are taken without complaint.
			Hints.SetValue(new byte[] { 0x30, 0x05 });
			// Fields read earlier are cleared, so an unparsable value leaves an empty description.
			Assert.Equal("", Hints.ContentDescription);
		}

		[Theory]
		[InlineData(typeof(TElCMSContentHints), "Invalid content hints")]
		[InlineData(typeof(TElCMSCertificateRefs), "Invalid certificate references")]
		[InlineData(typeof(TElCMSRevocationRefs), "Invalid revocation references")]
		[InlineData(typeof(TElCMSRevocationValues), "Invalid revocation values")]
		public void MalformedValueIsRefused(Type PropertyType, string Message)
		{
			// Each property type must reject input of the wrong structure with its own message,
			// unlike the ContentHints case above.
			TElCMSProperty Property = (TElCMSProperty)Activator.CreateInstance(PropertyType);
			EElCMSError Error = Assert.Throws<EElCMSError>(() => Property.SetValue(new byte[] { 2, 1, 5 }));
			Assert.Equal(Message, Error.Message);
		}

		[Fact]
		public void CertificateRefsDecodeAndEncode()
		{
			// A bare 20-byte OtherHash is the SHA-1 form, so this entry and the next cover both
			// hash forms.
			OtherCertID Sha1ID = new OtherCertID(new OtherHash(new byte[20]),
				new IssuerSerial(new GeneralNames(new GeneralName(new X509Name("CN=Test CA"))), new DerInteger(5)));
			// This is the algorithm-and-value form, with no issuer serial.
			OtherCertID Sha256ID = new OtherCertID(new OtherHash(new OtherHashAlgAndValue(
				new AlgorithmIdentifier(new DerObjectIdentifier("2.16.840.1.101.3.4.2.1")), new byte[32])));
			byte[] Expected = new CompleteCertificateRefs(Sha1ID, Sha256ID).GetDerEncoded();
			// A third entry that is no OtherCertID is dropped while reading.
			byte[] Input = new DerSequence(Sha1ID, Sha256ID, new DerSequence(new DerInteger(1))).GetDerEncoded();

			TElCMSCertificateRefs Refs = new TElCMSCertificateRefs();
			Refs.SetValue(Input);
			Assert.Equal(2, Refs.CertIDCount);
			// Until the list changes, GetValue returns the bytes read, dropped entry included.
			Assert.Equal(Input, Refs.GetValue());
			// Adding and removing an entry forces a re-encode from the two parsed IDs, so the
			// dropped entry disappears.
			Refs.Remove(Refs.Add());
			Assert.Equal(Expected, Refs.GetValue());
		}

		[Fact]
		public void RevocationRefsDecodeAndEncode()
		{
			// SHA-1 appears with explicit NULL parameters; the re-encode must keep the NULL to
			// reproduce Expected.
			CrlValidatedID CRLID = new CrlValidatedID(
				new OtherHash(new OtherHashAlgAndValue(new AlgorithmIdentifier(Sha1Oid, DerNull.Instance), new byte[20])),
				new CrlIdentifier(new X509Name("CN=Test CA"), IssueTime.UtcDateTime, BigInteger.ValueOf(7)));
			OcspListID OCSPIDs = new OcspListID(new OcspResponsesID(
				new OcspIdentifier(new ResponderID(new DerOctetString(new byte[] { 1, 2, 3 })), IssueTime.UtcDateTime)));
			byte[] Expected = new CompleteRevocationRefs(new CrlOcspRef(new CrlListID(CRLID), OCSPIDs, null)).GetDerEncoded();

			TElCMSRevocationRefs Refs = new TElCMSRevocationRefs();
			Refs.SetValue(Expected);
			Assert.Equal(1, Refs.RefCount);
			// The cast checks that the entry was read as a CRL validated ID.
			TElCMSCRLValidatedID ID = (TElCMSCRLValidatedID)Refs[0].FCRLs[0];
			Assert.Equal(IssueTime.UtcDateTime, ID.CRLIdentifier.FTime);
			Assert.Equal(7, ID.CRLIdentifier.FNumber);
			// This forces a re-encode, which must equal the BouncyCastle encoding.
			Refs.Remove(Refs.Add());
			Assert.Equal(Expected, Refs.GetValue());
		}

		[Fact]
		public void RevocationValuesEncodeAndDecode()
		{
			byte[] CRL = MakeCRL(1), OCSP = MakeBasicOCSPResponse();
			TElCMSRevocationValues Values = new TElCMSRevocationValues();
			Assert.Equal(0, Values[Values.AddCRL()].LoadFromBuffer(CRL));
			Values.get_OCSPResponses(Values.AddOCSPResponse()).Load(OCSP, 0, OCSP.Length);
			// The result must equal BouncyCastle's RevocationValues with one CRL and one basic
			// OCSP response.
			Assert.Equal(new RevocationValues(new[] { CertificateList.GetInstance(CRL) }, new[] { BasicOcspResponse.GetInstance(OCSP) }, null).GetDerEncoded(),
				Values.GetValue());

			// Two CRLs of equal size pass through one reused buffer; a corrupt CRL and a
			// corrupt OCSP response are dropped.
			byte[] CRL2 = MakeCRL(2);
			// Equal length is what makes the reuse case real; if the lengths ever differ, the test
			// no longer covers it.
			Assert.Equal(CRL.Length, CRL2.Length);
			Asn1Encodable Bad = new DerSequence(new DerInteger(5));
			Values = new TElCMSRevocationValues();
			// It is built by hand so that invalid entries can sit in the lists: explicit [0] holds
			// CRLs, [1] holds OCSP responses.
			Values.SetValue(new DerSequence(
				new DerTaggedObject(true, 0, new DerSequence(Asn1Object.FromByteArray(CRL), Asn1Object.FromByteArray(CRL2), Bad)),
				new DerTaggedObject(true, 1, new DerSequence(Bad, Asn1Object.FromByteArray(OCSP)))).GetDerEncoded());
			Assert.Equal(2, Values.CRLCount);
			Assert.Equal(1, Values.OCSPResponseCount);
			// Each stored CRL must save back to its own bytes, so the second load kept nothing
			// from the first.
			Assert.Equal(CRL, SaveCRL(Values[0]));
			Assert.Equal(CRL2, SaveCRL(Values[1]));
			CertificateList[] Written = RevocationValues.GetInstance(Asn1Object.FromByteArray(Values.GetValue())).GetCrlVals();
			Assert.Equal(2, Written.Length);
			Assert.Equal(CRL, Written[0].GetEncoded());
			Assert.Equal(CRL2, Written[1].GetEncoded());

			// A value without the other-revocation part drops the one read before.
			Values.SetValue(new RevocationValues(null, null, new OtherRevVals(Sha1Oid, new DerInteger(1))).GetDerEncoded());
			// OtherRevType must be null afterwards, and the value must come back exactly as given.
			Values.SetValue(new byte[] { 0x30, 0x00 });
			Assert.Null(Values.OtherRevType);
			Assert.Equal(new byte[] { 0x30, 0x00 }, Values.GetValue());
		}

		[Fact]
		public void StreamContentPartReadsOnlyItsRegion()
		{
			SBPKCS7.TElPKCS7ContentPart Part = new SBPKCS7.TElPKCS7ContentPart();
			System.Reflection.BindingFlags Priv = System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance;
			// Reflection sets the private region directly: a 10-byte stream, a region starting at
			// offset 2, size 4.
			typeof(SBPKCS7.TElPKCS7ContentPart).GetField("FStream", Priv).SetValue(Part, new MemoryStream(new byte[] { 0, 1, 2, 3, 4, 5, 6, 7, 8, 9 }));
			typeof(SBPKCS7.TElPKCS7ContentPart).GetField("FOffset", Priv).SetValue(Part, 2);
			typeof(SBPKCS7.TElPKCS7ContentPart).GetField("FSize", Priv).SetValue(Part, 4);
			byte[] Buffer = new byte[8];
			// Position 1 in region 2..5 leaves 3 bytes (stream offsets 3, 4, 5), so only 3 of the
			// 8 requested are written.
			Assert.Equal(3, Part.Read(ref Buffer, 0, 8, 1));
			Assert.Equal(new byte[] { 3, 4, 5, 0, 0, 0, 0, 0 }, Buffer);
		}

		[Fact]
		public void CRLValidatedIDImportsAndMatches()
		{
			byte[] Data = MakeCRL(1);
			TElCertificateRevocationList CRL = new TElCertificateRevocationList(null), Other = new TElCertificateRevocationList(null);
			CRL.LoadFromBuffer(Data);
			Other.LoadFromBuffer(MakeCRL(2));
			TElCMSCRLValidatedID ID = new TElCMSCRLValidatedID();
			// With 28929, the stored hash must equal SHA-1 of the bytes given to LoadFromBuffer.
			ID.Import(CRL, 28929);
			Assert.Equal(SHA1.HashData(Data), ID.CRLHash.FHashValue);
			Assert.Equal(IssueTime.UtcDateTime, ID.CRLIdentifier.FTime);
			Assert.True(ID.CRLMatches(CRL));
			// Other differs only in CRL number, yet must not match.
			Assert.False(ID.CRLMatches(Other));
		}

		[Fact]
		public void CRLLoadsAndSaves()
		{
			byte[] Data = MakeCRL(3);
			TElCertificateRevocationList CRL = new TElCertificateRevocationList(null);
			// 0 is success; CRLRefusesOtherData shows the failure code.
			Assert.Equal(0, CRL.LoadFromBuffer(Data));
			Assert.Equal(Data, SaveCRL(CRL));
			Assert.Equal(IssueTime.UtcDateTime, CRL.ThisUpdate);
			// The issuer must re-encode to the same bytes .NET writes for the name.
			Assert.Equal(new X500DistinguishedName("CN=Test CA").RawData, SBOCSPServer.__Global.WriteName(CRL.Issuer));
		}

		[Theory]
		[InlineData("020105")]
		[InlineData("3003020105")]
		[InlineData("3011300A020101300030000201003000030100")]
		public void CRLRefusesOtherData(string Hex)
		{
			// Every shape gives the same code, whether or not the input is a sequence.
			Assert.Equal(8705, new TElCertificateRevocationList(null).LoadFromBuffer(Convert.FromHexString(Hex)));
		}

		[Fact]
		public void CRLExtensionsLoadAndSave()
		{
			string[] OIDs = { "2.5.29.35", "2.5.29.18", "2.5.29.20", "2.5.29.27", "1.2.3.4" };
			List<DerObjectIdentifier> Order = new List<DerObjectIdentifier>();
			Dictionary<DerObjectIdentifier, X509Extension> Extensions = new Dictionary<DerObjectIdentifier, X509Extension>();
			foreach (string OID in OIDs)
			{
				Order.Add(new DerObjectIdentifier(OID));
				// Only the authority key identifier gets a structured value; the others hold an
				// INTEGER of the OID string length, enough to round-trip.
				byte[] Value = OID == "2.5.29.35" ? Convert.FromHexString("300480020102") : new DerInteger(OID.Length).GetDerEncoded();
				Extensions[Order[Order.Count - 1]] = new X509Extension(OID == "1.2.3.4", new DerOctetString(Value));
			}
			byte[] Inner = new X509Extensions(Order, Extensions).GetDerEncoded();
			SBASN1Tree.TElASN1ConstrainedTag Tag = new SBASN1Tree.TElASN1ConstrainedTag();
			// The extensions are wrapped in explicit [0], and GetField(0) below is that wrapper.
			Assert.True(Tag.LoadFromBuffer(new DerTaggedObject(true, 0, Asn1Object.FromByteArray(Inner)).GetDerEncoded()));

			TElCRLExtensions CRLExtensions = new TElCRLExtensions();
			Assert.Equal(0, CRLExtensions.LoadFromTag((SBASN1Tree.TElASN1ConstrainedTag)Tag.GetField(0)));
			Assert.Equal(15, CRLExtensions.Included);
			Assert.Equal(1, CRLExtensions.OtherCount);
			Assert.True(CRLExtensions[0].Critical);
			SBASN1Tree.TElASN1ConstrainedTag Saved = new SBASN1Tree.TElASN1ConstrainedTag();
			CRLExtensions.SaveToTag(Saved);
			byte[] Buffer = null;
			int Size = 0;
			Saved.SaveToBuffer(ref Buffer, ref Size);
			Buffer = new byte[Size];
			Saved.SaveToBuffer(ref Buffer, ref Size);
			// Saving must give back the inner sequence in its original order, without the [0]
			// wrapper.
			Assert.Equal(Inner, Buffer);
		}

		[Theory]
		[InlineData("A1023000")]
		[InlineData("A0073005300306012A")]
		[InlineData("A00D300B300906012A020100040100")]
		public void CRLExtensionsRefuseBadShape(string Hex)
		{
			SBASN1Tree.TElASN1ConstrainedTag Tag = new SBASN1Tree.TElASN1ConstrainedTag();
			Assert.True(Tag.LoadFromBuffer(Convert.FromHexString(Hex)));
			// Each malformed shape gives the same code as a bad CRL.
			Assert.Equal(8705, new TElCRLExtensions().LoadFromTag((SBASN1Tree.TElASN1ConstrainedTag)Tag.GetField(0)));
		}

		[Fact]
		public void OCSPHelpersWrite()
		{
			// With null response bytes, only the status is written.
			Assert.Equal(Convert.FromHexString("30030A0101"), SBOCSPServer.__Global.WriteResponse(1, null));
			// Status 0 wraps the bytes as a basic OCSP response.
			OcspResponse Response = OcspResponse.GetInstance(SBOCSPServer.__Global.WriteResponse(0, new byte[] { 1, 2 }));
			Assert.Equal(0, Response.ResponseStatus.IntValueExact);
			Assert.Equal(OcspObjectIdentifiers.PkixOcspBasic, Response.ResponseBytes.ResponseType);
			Assert.Equal(new byte[] { 1, 2 }, Response.ResponseBytes.Response.GetOctets());

			// The nonce comes as a whole Extensions sequence whose single nonce extension holds
			// the given bytes.
			X509Extensions Nonce = X509Extensions.GetInstance(Asn1Object.FromByteArray(SBOCSPServer.__Global.WriteNonce(new byte[] { 9, 8 })));
			Assert.Equal(new byte[] { 9, 8 }, Nonce.GetExtensionValue(OcspObjectIdentifiers.PkixOcspNonce).GetOctets());

			Assert.Equal("a9993e364706816aba3e25717850c26c9cd0d89d",
				Convert.ToHexString(SBOCSPServer.__Global.SHA1Digest(new byte[] { 0x61, 0x62, 0x63 })).ToLowerInvariant());
			// The OID goes in without tag and length; for this hash the parameters come out as an
			// explicit NULL.
			AlgorithmIdentifier Algorithm = AlgorithmIdentifier.GetInstance(SBOCSPServer.__Global.WriteHashAlgorithm(Convert.FromHexString("2B0E03021A"), null));
			Assert.Equal(Sha1Oid, Algorithm.Algorithm);
			Assert.Equal(DerNull.Instance, Algorithm.Parameters);
			// RSASSA-PSS takes its parameters from the key; these are all the defaults.
			Algorithm = AlgorithmIdentifier.GetInstance(Asn1Object.FromByteArray(SBOCSPServer.__Global.WriteHashAlgorithm(
				Convert.FromHexString("2A864886F70D01010A"), new SBPublicKeyCrypto.TElRSAKeyMaterial())));
			// DER omits DEFAULT values, leaving an empty sequence.
			Assert.Equal(new DerSequence(), Algorithm.Parameters);
		}

		[Fact]
		public void LicenseKeyFileIsReadAndTheCheckStillRefuses()
		{
			// The temp file is deleted in finally, even when an assertion fails.
			string Path = System.IO.Path.GetTempFileName();
			try
			{
				File.WriteAllText(Path, "TEST-KEY");
				SBLicenseManager.TElSBLicenseManager Manager = new SBLicenseManager.TElSBLicenseManager();
				Manager.LicenseKeyFile = Path;
				Assert.Equal("TEST-KEY", Manager.LicenseKey);
				// A missing file throws and leaves the earlier path and key in place.
				Assert.Throws<FileNotFoundException>(() => Manager.LicenseKeyFile = Path + ".missing");
				Assert.Equal(Path, Manager.LicenseKeyFile);
				// The check refuses with HResult 1 even with a key read from file.
				Assert.Equal(1, Assert.Throws<SBUtils.ESecureBlackboxError>(() => SBUtils.__Global.CheckLicenseKey()).HResult);
			}
			finally
			{
				File.Delete(Path);
			}
		}
	}
}
