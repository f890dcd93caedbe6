/*
 * Exercises the library's shared helpers with fixed inputs: algorithm code and OID lookups, ASN.1
 * time conversions, the seeded random generator, the reader/writer lock, Adler-32 and MD5,
 * CryptoAPI key blobs and the licence check. Each test stands alone and shares no state with the
 * others. The key-blob tests rely on a two-call convention. A first call with a short or null
 * buffer fails and reports the size it needs. A second call with a buffer of that size succeeds.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using SBUtils;
using Xunit;

namespace Security.Tests
{
	public class FoundationTests
	{
		[Fact]
		public void AlgorithmLookupsRoundTrip()
		{
			// Every code must survive code to OID to code with the flag false, so a code missing
			// from a table, or two codes sharing one OID, fails here.
			int[] Codes = { 28673, 28674, 28675, 28676, 28677, 28678, 28679, 28688, 28691, 28697, 28698, 28699, 28700, 28701, 28702,
				28929, 28930, 28931, 28932, 28933, 28934, 28935, 28936, 28937, 29441, 29442, 29443, 29444, 29445, 0, 4, 6, 13, 14 };
			foreach (int Code in Codes)
				Assert.Equal(Code, SBUtils.__Global.GetAlgorithmByOID(SBUtils.__Global.GetOIDByAlgorithm(Code), false));
			foreach (int Code in new[] { 1, 2, 3, 5, 7, 8, 9, 10, 11, 13, 15, 17, 18, 19, 20 })
				Assert.Equal(Code, SBUtils.__Global.GetSigAlgorithmByOID(SBUtils.__Global.GetOIDBySigAlgorithm(Code)));
			foreach (int Code in new[] { 28929, 28930, 28931, 28932, 28933, 28934, 28935, 28936, 28937 })
				Assert.Equal(Code, SBUtils.__Global.GetHashAlgorithmByOID(SBUtils.__Global.GetOIDByHashAlgorithm(Code)));
			foreach (int Code in new[] { 0, 4, 6, 11, 12, 21 })
				Assert.Equal(Code, SBUtils.__Global.GetPKAlgorithmByOID(SBUtils.__Global.GetOIDByPKAlgorithm(Code)));
			foreach (int Code in new[] { 29185, 29186, 29187, 29188, 29189, 29217, 29218, 29219, 29220, 29221, 29222, 29250, 29266 })
				Assert.Equal(Code, SBUtils.__Global.GetPBEAlgorithmByOID(SBUtils.__Global.GetOIDByPBEAlgorithm(Code)));

			// The OID content bytes without tag and length. The next asserts show they map to
			// 28932 and print as dotted text.
			byte[] Sha256 = Convert.FromHexString("608648016503040201");
			Assert.Equal(28932, SBUtils.__Global.GetAlgorithmByOID(Sha256, false));
			Assert.Equal("2.16.840.1.101.3.4.2.1", SBUtils.__Global.OIDToStr(Sha256));
			// A well-formed OID that is in no table maps to 32767, in both the general lookup and
			// the signature lookup.
			Assert.Equal(32767, SBUtils.__Global.GetAlgorithmByOID(new byte[] { 0x2A, 0x03 }, false));
			Assert.Equal(32767, SBUtils.__Global.GetSigAlgorithmByOID(new byte[] { 0x2A, 0x03 }));
			byte[] RsaEncryption = Convert.FromHexString("2A864886F70D010101");
			// The same bytes give 29697 with the flag true and 0 with it false, so the flag
			// selects between two mappings for one OID.
			Assert.Equal(29697, SBUtils.__Global.GetAlgorithmByOID(RsaEncryption, true));
			Assert.Equal(0, SBUtils.__Global.GetAlgorithmByOID(RsaEncryption, false));
		}

		/// <summary>
		/// A two-digit year pivots between centuries: 49 reads as 2049 and 50 as 1950. Writing the
		/// DateTime back must give the same text. The GeneralizedTime check shows a ".5" fraction
		/// becoming 500 ms.
		/// </summary>
		[Theory]
		[InlineData("491231235959Z", 2049)]
		[InlineData("500101000000Z", 1950)]
		public void UTCTimeCenturyAndRoundTrip(string Text, int Year)
		{
			DateTime Time = SBUtils.__Global.UTCTimeToDateTime(Text, false);
			Assert.Equal(Year, Time.Year);
			Assert.Equal(Text, SBUtils.__Global.DateTimeToUTCTime(Time, false));
			Assert.Equal(new DateTime(2049, 12, 31, 23, 59, 59, 500), SBUtils.__Global.GeneralizedTimeToDateTime("20491231235959.5Z"));
		}

		[Fact]
		public void RandomIsDeterminedBySeedAndWritesOnlyItsRange()
		{
			byte[] Seed = { 1, 2, 3, 4, 5 };
			// Two generators seeded with the same bytes must emit the same 32 bytes.
			SBRandom.TElRandom R1 = new SBRandom.TElRandom(), R2 = new SBRandom.TElRandom();
			R1.Randomize(Seed);
			R2.Randomize(Seed);
			Assert.Equal(R1.Generate(32), R2.Generate(32));
			byte[] Buf = new byte[16];
			// Writes 8 bytes at offset 4, so only indexes 4 to 11 may change. Indexes 0 to 3 and
			// 12 to 15 must stay zero.
			R1.Generate(Buf, 4, 8);
			Assert.All(Buf[..4], b => Assert.Equal(0, b));
			Assert.All(Buf[12..], b => Assert.Equal(0, b));
			Assert.Contains(Buf[4..12], b => b != 0);
		}

		[Fact]
		public void SharedResourceBlocksUntilDone()
		{
			SBSharedResource.TElSharedResource Res = new SBSharedResource.TElSharedResource();
			// The test thread holds the write lock. The reader on the long-running task must still
			// be blocked after 200 ms, and it finishes only after Done releases the lock.
			Res.WaitToWrite();
			Task Other = Task.Factory.StartNew(() => { Res.WaitToRead(); Res.Done(); }, TaskCreationOptions.LongRunning);
			Assert.False(Other.Wait(200));
			Res.Done();
			Assert.True(Other.Wait(5000));

			// With Enabled false the lock stops blocking: a second WaitToWrite on another thread
			// returns while the first one is still held.
			Res.Enabled = false;
			Res.WaitToWrite();
			Assert.True(Task.Factory.StartNew(() => Res.WaitToWrite(), TaskCreationOptions.LongRunning).Wait(5000));
		}

		[Fact]
		public void Adler32AndMD5KnownAnswers()
		{
			byte[] Wiki = SBUtils.__Global.BytesOfString("Wikipedia");
			// Adler-32 starting from 1 over the 9 bytes of "Wikipedia", a well-known check value.
			// MD5 of "abc" below is likewise the standard vector, read as the 16 bytes of the
			// digest structure.
			Assert.Equal(0x11E60398u, SBZCommonUnit.__Global.adler32(1, Wiki, 9));
			byte[] Abc = SBUtils.__Global.BytesOfString("abc");
			TMessageDigest128 D = SBMD.__Global.HashMD5(Abc, 3);
			Assert.Equal("900150983cd24fb0d6963f7d28e17f72", Convert.ToHexString(SBUtils.__Global.StructureToByteArray(D)).ToLowerInvariant());
		}

		[Fact]
		public void MSKeyBlobRoundTrip()
		{
			using RSA Rsa = RSA.Create(1024);
			byte[] Key = Rsa.ExportRSAPrivateKey();
			byte[] Blob = null;
			int Size = 0;
			// A null buffer with Size 0 makes the call fail and set Size to the blob length.
			Assert.False(SBMSKeyBlob.__Global.WriteMSKeyBlob(Key, ref Blob, ref Size, 1));
			Blob = new byte[Size];
			Assert.True(SBMSKeyBlob.__Global.WriteMSKeyBlob(Key, ref Blob, ref Size, 1));
			// Bytes 8 to 11 follow the 8-byte BLOBHEADER and hold the key magic. The CryptoAPI
			// provider must then import the blob and report the same modulus.
			Assert.Equal("RSA2", System.Text.Encoding.ASCII.GetString(Blob, 8, 4));
			using (RSACryptoServiceProvider Csp = new RSACryptoServiceProvider())
			{
				Csp.ImportCspBlob(Blob);
				Assert.Equal(Rsa.ExportParameters(false).Modulus, Csp.ExportParameters(false).Modulus);
			}

			byte[] Back = null;
			Size = 0;
			// Parsing uses the same two-call pattern, where non-zero means failure. The second
			// call restores the exact PKCS#1 bytes and reports the size in bits. Sixteen zero
			// bytes are refused.
			Assert.NotEqual(0, SBMSKeyBlob.__Global.ParseMSKeyBlob(Blob, ref Back, ref Size, out _));
			Back = new byte[Size];
			Assert.Equal(0, SBMSKeyBlob.__Global.ParseMSKeyBlob(Blob, ref Back, ref Size, out int Bits));
			Assert.Equal(Key, Back);
			Assert.Equal(1024, Bits);
			Assert.NotEqual(0, SBMSKeyBlob.__Global.ParseMSKeyBlob(new byte[16], ref Back, ref Size, out _));
		}

		[Fact]
		public void MSKeyBlobDSAIsTheVersion2Blob()
		{
			System.Numerics.BigInteger[] Numbers = null;
			DSAParameters P = default;
			// Builds a DSA private key as a DER SEQUENCE of version 0 and p, q, g, y, x, and
			// stores the values in the captured P and Numbers. Expected and the later checks read
			// the values from the last call, Encode(1024).
			byte[] Encode(int Bits)
			{
				using DSA Dsa = DSA.Create(Bits);
				P = Dsa.ExportParameters(true);
				Numbers = new[] { P.P, P.Q, P.G, P.Y, P.X }.Select(V => new System.Numerics.BigInteger(V, true, true)).ToArray();
				System.Formats.Asn1.AsnWriter W = new System.Formats.Asn1.AsnWriter(System.Formats.Asn1.AsnEncodingRules.DER);
				W.PushSequence();
				W.WriteInteger(0);
				foreach (System.Numerics.BigInteger V in Numbers)
					W.WriteInteger(V);
				W.PopSequence();
				return W.Encode();
			}
			byte[] Blob = null, Back = new byte[1024];
			// Size starts at -1 for the write. Back is preallocated, with BackSize as its
			// capacity, so the parse needs only one call.
			int Size = -1, BackSize = Back.Length;
			// The version-2 blob has 20 bytes for q and x: a 256-bit q does not fit.
			Assert.False(SBMSKeyBlob.__Global.WriteMSKeyBlob(Encode(2048), ref Blob, ref Size, 2));
			byte[] Key = Encode(1024);
			// BLOBHEADER (private key, version 2, CALG_DSS_SIGN), "DSS2", 1024 bits, p, q, g, x
			// little-endian, and a DSSSEED with no seed, as openssl and the CryptoAPI write it.
			byte[] Expected = Convert.FromHexString("07020000002200004453533200040000").Concat(P.P.Reverse()).Concat(P.Q.Reverse())
				.Concat(P.G.Reverse()).Concat(P.X.Reverse()).Concat(Enumerable.Repeat((byte)0xFF, 24)).ToArray();
			Assert.True(SBMSKeyBlob.__Global.WriteMSKeyBlob(Key, ref Blob, ref Size, 2));
			Assert.Equal(Expected, Blob);

			// The blob carries p, q, g and x but no y, yet parsing rebuilds the whole sequence, so
			// y must be recomputed to match Numbers.
			Assert.Equal(0, SBMSKeyBlob.__Global.ParseMSKeyBlob(Expected, ref Back, ref BackSize, out int Bits));
			Assert.Equal(1024, Bits);
			System.Formats.Asn1.AsnReader Seq = new System.Formats.Asn1.AsnReader(Back[..BackSize], System.Formats.Asn1.AsnEncodingRules.DER).ReadSequence();
			Assert.Equal(0, Seq.ReadInteger());
			foreach (System.Numerics.BigInteger V in Numbers)
				Assert.Equal(V, Seq.ReadInteger());
			// A blob cut to 100 bytes, too short for the 1024-bit key its header declares, is
			// refused.
			Assert.NotEqual(0, SBMSKeyBlob.__Global.ParseMSKeyBlob(Expected[..100], ref Back, ref BackSize, out _));
		}

		[Fact]
		public void LicenceCheckRefusesEvenAfterAKeyIsSet()
		{
			// CheckLicenseKey throws both before and after SetLicenseKey, so the key string used
			// here does not unlock it.
			Assert.Throws<ESecureBlackboxError>(() => SBUtils.__Global.CheckLicenseKey());
			SBUtils.__Global.SetLicenseKey("ANY-KEY-0123456789");
			Assert.Throws<ESecureBlackboxError>(() => SBUtils.__Global.CheckLicenseKey());
		}
	}
}
