/*
 * Handles the Diffie-Hellman key algorithm identifier, whose parameters are three integers read
 * into and written from P, G and Q. Loading reads magnitudes through ReadUnsigned, and saving
 * re-encodes them as positive INTEGERs in the same p, g, q order. The property setters store
 * copies.
 */
using SBASN1Tree;

namespace SBAlgorithmIdentifier
{
	/// <summary>
	/// dhpublicnumber with DomainParameters SEQUENCE{p, g, q, ...} (RFC 3279).
	/// </summary>
	public class TElDHAlgorithmIdentifier : TElAlgorithmIdentifier
	{
		internal byte[] FP;
		internal byte[] FQ;
		internal byte[] FG;

		public TElDHAlgorithmIdentifier() : base()
		{
			SetAlgorithm(6);
			FP = SBUtils.__Global.EmptyBuffer;
			FQ = SBUtils.__Global.EmptyBuffer;
			FG = SBUtils.__Global.EmptyBuffer;
		}

		internal override bool CheckAlgorithmOID(byte[] OID)
		{
			return SBUtils.__Global.CompareContent(OID, SBConstants.__Global.SB_OID_DH);
		}

		internal override void LoadParameters(TElASN1ConstrainedTag Tag)
		{
			TElASN1ConstrainedTag Params = Tag.GetField(1) as TElASN1ConstrainedTag;
			// At least three INTEGERs are required, and any further fields are accepted but not
			// read.
			if (Tag.Count != 2 || Params == null || !Params.CheckType(SBASN1.__Global.SB_ASN1_SEQUENCE, true) ||
				Params.Count < 3 || !Params.GetField(0).CheckType(SBASN1.__Global.SB_ASN1_INTEGER, false) ||
				!Params.GetField(1).CheckType(SBASN1.__Global.SB_ASN1_INTEGER, false) ||
				!Params.GetField(2).CheckType(SBASN1.__Global.SB_ASN1_INTEGER, false))
				throw new EElAlgorithmIdentifierError("Invalid algorithm identifier parameters");
			// The ASN.1 order is p, g, q, which differs from the field order P, Q, G.
			FP = ReadUnsigned(Params.GetField(0));
			FG = ReadUnsigned(Params.GetField(1));
			FQ = ReadUnsigned(Params.GetField(2));
		}

		internal override void SaveParameters(TElASN1ConstrainedTag Tag)
		{
			// Always writes the three-integer SEQUENCE. Empty values become INTEGER 0, because
			// WriteInteger pads an empty input with one zero.
			AddEncodedField(Tag, SBASN1.__Global.WriteSequence(new byte[][] {
				SBASN1.__Global.WriteInteger(FP, SBASN1.__Global.SB_ASN1_INTEGER),
				SBASN1.__Global.WriteInteger(FG, SBASN1.__Global.SB_ASN1_INTEGER),
				SBASN1.__Global.WriteInteger(FQ, SBASN1.__Global.SB_ASN1_INTEGER) }));
		}

		public byte[] P
		{
			get { return FP; }
			set { FP = SBUtils.__Global.CloneBuffer(value); }
		}

		public byte[] Q
		{
			get { return FQ; }
			set { FQ = SBUtils.__Global.CloneBuffer(value); }
		}

		public byte[] G
		{
			get { return FG; }
			set { FG = SBUtils.__Global.CloneBuffer(value); }
		}
	}
}
