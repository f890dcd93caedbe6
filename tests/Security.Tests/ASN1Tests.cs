/*
 * Tests the tree parser and the DER writer helpers against hand-built byte strings, using the
 * System.Formats.Asn1 encoder as the reference. Loading fills a root container whose children are
 * the top-level elements, and each child's offset and size count from the start of the whole
 * array. Malformed input makes the load return false and leaves the root empty. Saving must
 * reproduce the input exactly, including indefinite lengths and a freshly made self-signed
 * certificate.
 */
using System;
using System.Collections;
using System.Formats.Asn1;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using SBASN1Tree;
using Xunit;
using W = SBASN1.__Global;

public class ASN1Tests
{
	static byte[] Hex(string S) => Convert.FromHexString(S.Replace(" ", ""));

	/// <summary>
	/// Runs the two-pass save and checks that each pass returns what the protocol requires.
	/// </summary>
	static byte[] Save(TElASN1CustomTag Tag)
	{
		byte[] Buf = null;
		int Size = 0;
		// Buf is still null on the second call, so SaveToBuffer must create the array itself once
		// Size is known; the length check confirms the array is exactly Size.
		Assert.False(Tag.SaveToBuffer(ref Buf, ref Size));
		Assert.True(Tag.SaveToBuffer(ref Buf, ref Size));
		Assert.Equal(Size, Buf.Length);
		return Buf;
	}

	[Fact]
	public void ParsesDefiniteLengthsWithOffsetsInTheGivenArray()
	{
		// Two bytes before the element: TagOffset counts from the array start, not from Start.
		byte[] Buf = Hex("FFFF 30 09 02 01 05 04 02 61 62 05 00 FF");
		TElASN1ConstrainedTag Root = new TElASN1ConstrainedTag();
		// Start 2 and length 11 cover exactly 30 09 plus its nine content bytes, so the final FF
		// is never read.
		Assert.True(Root.LoadFromBuffer(Buf, 2, 11));
		Assert.Equal(1, Root.Count);
		TElASN1ConstrainedTag Seq = (TElASN1ConstrainedTag) Root.GetField(0);
		Assert.True(Seq.CheckType(W.SB_ASN1_SEQUENCE, true));
		// The offset points at the 30 byte, and the size includes the two header bytes.
		Assert.Equal((2L, 11L), (Seq.TagOffset, Seq.TagSize));
		Assert.Equal(3, Seq.Count);
		TElASN1SimpleTag Str = (TElASN1SimpleTag) Seq.GetField(1);
		Assert.True(Str.CheckType(W.SB_ASN1_OCTETSTRING, false));
		Assert.Equal("ab"u8.ToArray(), Str.Content);
		// The OCTET STRING 04 02 61 62 starts after the FFFF prefix, the 30 09 header and 02 01
		// 05: 2 + 2 + 3 = 7, and its size is 4.
		Assert.Equal((7L, 4L), (Str.TagOffset, Str.TagSize));
		// 05 00 is NULL, whose content is an empty array rather than null.
		Assert.Empty(((TElASN1SimpleTag) Seq.GetField(2)).Content);
		// Past the last child, GetField returns null instead of throwing.
		Assert.Null(Seq.GetField(3));
	}

	[Fact]
	public void ParsesAndKeepsIndefiniteLengths()
	{
		// Layout: an outer indefinite SEQUENCE holding an indefinite [0] with INTEGER 5, then
		// OCTET STRING 07, each closed by 00 00.
		byte[] Buf = Hex("30 80 A0 80 02 01 05 00 00 04 01 07 00 00");
		TElASN1ConstrainedTag Root = new TElASN1ConstrainedTag();
		Assert.True(Root.LoadFromBuffer(Buf));
		Assert.Equal(1, Root.Count);
		TElASN1ConstrainedTag Seq = (TElASN1ConstrainedTag) Root.GetField(0);
		// 14 is the whole buffer, so the closing 00 00 counts toward the element's size.
		Assert.Equal(14L, Seq.TagSize);
		// The end-of-contents pairs are not counted as children.
		Assert.Equal(2, Seq.Count);
		// A0 80 02 01 05 00 00 starts at 2 and spans 7 bytes, including its own 00 00.
		Assert.Equal((2L, 7L), (Seq.GetField(0).TagOffset, Seq.GetField(0).TagSize));
		Assert.Equal(5, ASN1ReadInt(((TElASN1ConstrainedTag) Seq.GetField(0)).GetField(0)));
		// Saving writes the 80 lengths and end markers back rather than converting them to
		// definite lengths.
		Assert.Equal(Buf, Save(Seq));
	}

	static int ASN1ReadInt(TElASN1CustomTag Tag) => SBASN1Tree.__Global.ASN1ReadInteger((TElASN1SimpleTag) Tag);

	[Theory]
	[InlineData("30 05 02 01")]          // truncated content
	[InlineData("30 80 02 01 05")]       // no end-of-contents
	[InlineData("02 80 05 00 00")]       // indefinite primitive
	[InlineData("1F 20 00")]             // high tag number
	[InlineData("04 85 00 00 00 00 01")] // five length bytes
	[InlineData("04 82 01")]             // length cut short
	[InlineData("")]
	public void RejectsMalformedInput(string Input)
	{
		TElASN1ConstrainedTag Root = new TElASN1ConstrainedTag();
		Assert.False(Root.LoadFromBuffer(Hex(Input)));
		// A failed load must leave no partial children behind.
		Assert.Equal(0, Root.Count);
	}

	[Fact]
	public void BuildsAndSavesWithTheTwoPassProtocol()
	{
		TElASN1ConstrainedTag Seq = new TElASN1ConstrainedTag();
		Seq.TagId = W.SB_ASN1_SEQUENCE;
		SBASN1Tree.__Global.ASN1WriteInteger((TElASN1SimpleTag) Seq.GetField(Seq.AddField(false)), 5);
		byte[] Buf = null;
		int Size = 0;
		Assert.False(Seq.SaveToBuffer(ref Buf, ref Size));
		// 5 is the 30 03 header plus the three-byte INTEGER 02 01 05.
		Assert.Equal(5, Size);
		Assert.True(Seq.SaveToBuffer(ref Buf, ref Size));
		Assert.Equal(Hex("30 03 02 01 05"), Buf);

		// A long definite length on a constructed tag, and a pre-encoded child without header.
		TElASN1SimpleTag Oct = (TElASN1SimpleTag) Seq.GetField(Seq.AddField(false));
		Oct.TagId = W.SB_ASN1_OCTETSTRING;
		// 300 bytes need the long length 82 01 2C, and the SEQUENCE then holds 3 + 304 + 2 = 309
		// bytes, so its own header becomes 30 82 01 35.
		Oct.Content = new byte[300];
		TElASN1SimpleTag Raw = (TElASN1SimpleTag) Seq.GetField(Seq.AddField(false));
		// Without a header, Content is copied verbatim, so 05 00 shows up as a NULL element.
		Raw.WriteHeader = false;
		Raw.Content = Hex("05 00");
		AsnWriter Oracle = new AsnWriter(AsnEncodingRules.DER);
		using (Oracle.PushSequence())
		{
			Oracle.WriteInteger(5);
			Oracle.WriteOctetString(new byte[300]);
			Oracle.WriteNull();
		}
		Assert.Equal(Oracle.Encode(), Save(Seq));
	}

	[Fact]
	public void LoadThenSaveOfACertificateIsIdentical()
	{
		using RSA Key = RSA.Create(2048);
		// A new key and the current time make the DER differ from run to run.
		CertificateRequest Req = new CertificateRequest("CN=Test, O=Org", Key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
		Req.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
		byte[] Der = Req.CreateSelfSigned(DateTimeOffset.UtcNow, DateTimeOffset.UtcNow.AddDays(1)).RawData;
		TElASN1ConstrainedTag Root = new TElASN1ConstrainedTag();
		Assert.True(Root.LoadFromBuffer(Der));
		TElASN1ConstrainedTag Cert = (TElASN1ConstrainedTag) Root.GetField(0);
		// Byte-for-byte equality shows nothing was re-encoded on the way through.
		Assert.Equal(Der, Save(Cert));
		// The TBS part is located as the verifier needs it.
		TElASN1CustomTag Tbs = Cert.GetField(0);
		// Offset is where the certificate SEQUENCE's content begins, which is the first byte of
		// tbsCertificate.
		AsnDecoder.ReadSequence(Der, AsnEncodingRules.DER, out int Offset, out _, out _);
		// TbsLen is the full encoded length of that first element, header included.
		AsnDecoder.ReadEncodedValue(Der.AsSpan(Offset), AsnEncodingRules.DER, out _, out _, out int TbsLen);
		Assert.Equal((long) Offset, Tbs.TagOffset);
		Assert.Equal((long) TbsLen, Tbs.TagSize);
	}

	[Theory]
	[InlineData(0, "00")]
	[InlineData(128, "0080")]
	[InlineData(-129, "FF7F")]
	public void IntegersRoundTrip(int Value, string Content)
	{
		// 128 needs a leading 00 to stay positive, and -129 is FF 7F in two's complement.
		TElASN1SimpleTag Tag = new TElASN1SimpleTag();
		SBASN1Tree.__Global.ASN1WriteInteger(Tag, Value);
		Assert.Equal(2, Tag.TagId);
		Assert.Equal(Hex(Content), Tag.Content);
		Assert.Equal(Value, SBASN1Tree.__Global.ASN1ReadInteger(Tag));
		// The expected bytes are 02, the content length in hex, then the content: 128 gives 02 02
		// 00 80.
		Assert.Equal(Hex("02" + (Content.Length / 2).ToString("X2") + Content), W.WriteInteger(Value, 2));
	}

	[Fact]
	public void DerWritersGiveTheExpectedBytes()
	{
		// These cases pin the following rules. Integers lose redundant leading zeros but gain a 00
		// when the top bit is set, and empty content becomes 00. A null entry in a sequence is
		// skipped. WriteSet keeps the given order. WriteSize switches to long form at 128. The
		// string and byte overloads agree.
		byte[] A = Hex("02 01 01"), B = Hex("05 00");
		(byte[] Got, string Want)[] Cases =
		{
			(W.WriteInteger(Hex("80"), 2), "02 02 00 80"),
			(W.WriteInteger(Hex("00 00 7F"), 2), "02 01 7F"),
			(W.WriteInteger(Hex("00 00"), 2), "02 01 00"),
			(W.WriteInteger(new byte[0], 2), "02 01 00"),
			(W.WriteBitString(Hex("AB")), "03 02 00 AB"),
			(W.WriteNULL(), "05 00"),
			(W.WriteOID(Hex("55 04 03")), "06 03 55 04 03"),
			(W.WriteOctetString(Hex("01")), "04 01 01"),
			(W.WriteSize(127), "7F"),
			(W.WriteSize(128), "81 80"),
			(W.WriteSize(300), "82 01 2C"),
			(W.WritePrimitive(0x80, Hex("01")), "80 01 01"),
			(W.WritePrintableString("US"), "13 02 55 53"),
			(W.WritePrintableString(Hex("55 53")), "13 02 55 53"),
			(W.WriteUTF8String("é"), "0C 02 C3 A9"),
			(W.WriteUTF8String(Hex("C3 A9")), "0C 02 C3 A9"),
			(W.WriteIA5String("a@b"), "16 03 61 40 62"),
			(W.WriteIA5String(Hex("61")), "16 01 61"),
			(W.WriteVisibleString("x"), "1A 01 78"),
			(W.WriteUTCTime("491231235959Z"), "17 0D" + Convert.ToHexString("491231235959Z"u8)),
			(W.WriteGeneralizedTime(new DateTime(2050, 1, 1, 0, 0, 0, DateTimeKind.Utc)), "18 0F" + Convert.ToHexString("20500101000000Z"u8)),
			(W.WriteSequence(new[] { A, null, B }), "30 05 02 01 01 05 00"),
			(W.WriteSequence(new ArrayList { A, B }), "30 05 02 01 01 05 00"),
			(W.WriteSet(new[] { B, A }), "31 05 05 00 02 01 01"),
			(W.WriteA0(new[] { A }), "A0 03 02 01 01"),
			(W.WriteExplicit(A), "A0 03 02 01 01"),
		};
		// Comparing hex strings makes a failure show readable bytes.
		foreach (var (Got, Want) in Cases)
			Assert.Equal(Want.Replace(" ", ""), Convert.ToHexString(Got));
	}
}
