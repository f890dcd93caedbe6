/*
 * Supports DSA in two forms, accepting either of two algorithm codes. Code 4 may carry p, q and g,
 * while code 5 is a signature algorithm with a fixed SHA-1 hash and no parameters. Loading accepts
 * absent or NULL parameters without touching P, Q and G. Saving writes the integers only when the
 * code allows them and all three are non-empty.
 */
using SBASN1Tree;

namespace SBAlgorithmIdentifier
{
	/// <summary>
	/// id-dsa (code 4) with optional Dss-Parms, and dsa-with-sha1 (code 5), which carries none
	/// (RFC 3279).
	/// </summary>
	public class TElDSAAlgorithmIdentifier : TElAlgorithmIdentifier
	{
		internal byte[] FP;
		internal byte[] FQ;
		internal byte[] FG;

		public TElDSAAlgorithmIdentifier() : base()
		{
			SetAlgorithm(4);
			FP = SBUtils.__Global.EmptyBuffer;
			FQ = SBUtils.__Global.EmptyBuffer;
			FG = SBUtils.__Global.EmptyBuffer;
		}

		internal override bool CheckAlgorithmOID(byte[] OID)
		{
			// Both DSA codes pass, so setting Algorithm to 5 after construction succeeds.
			int Code = GetAlgorithmByOID(OID);
			return Code == 4 || Code == 5;
		}

		internal override void LoadParameters(TElASN1ConstrainedTag Tag)
		{
			// Without parameters, or with a single NULL, P, Q and G keep whatever values they had.
			if (Tag.Count == 1 || (Tag.Count == 2 && Tag.GetField(1).CheckType(SBASN1.__Global.SB_ASN1_NULL, false)))
				return;
			TElASN1ConstrainedTag Params = Tag.GetField(1) as TElASN1ConstrainedTag;
			// Parameters are accepted only for code 4, as exactly three INTEGERs in p, q, g order.
			if (Tag.Count != 2 || FAlgorithm != 4 || Params == null || !Params.CheckType(SBASN1.__Global.SB_ASN1_SEQUENCE, true) ||
				Params.Count != 3 || !Params.GetField(0).CheckType(SBASN1.__Global.SB_ASN1_INTEGER, false) ||
				!Params.GetField(1).CheckType(SBASN1.__Global.SB_ASN1_INTEGER, false) ||
				!Params.GetField(2).CheckType(SBASN1.__Global.SB_ASN1_INTEGER, false))
				throw new EElAlgorithmIdentifierError("Invalid algorithm identifier parameters");
			FP = ReadUnsigned(Params.GetField(0));
			FQ = ReadUnsigned(Params.GetField(1));
			FG = ReadUnsigned(Params.GetField(2));
		}

		internal override void SaveParameters(TElASN1ConstrainedTag Tag)
		{
			// With any of the three empty, or with code 5, no parameter field is written at all,
			// not even NULL.
			if (FAlgorithm == 4 && FP.Length > 0 && FQ.Length > 0 && FG.Length > 0)
				AddEncodedField(Tag, SBASN1.__Global.WriteSequence(new byte[][] {
					SBASN1.__Global.WriteInteger(FP, SBASN1.__Global.SB_ASN1_INTEGER),
					SBASN1.__Global.WriteInteger(FQ, SBASN1.__Global.SB_ASN1_INTEGER),
					SBASN1.__Global.WriteInteger(FG, SBASN1.__Global.SB_ASN1_INTEGER) }));
		}

		internal override bool GetIsSignatureAlgorithm()
		{
			return FAlgorithm == 5;
		}

		internal override int GetSignatureHashAlgorithm()
		{
			// Returned for both codes, although only code 5 counts as a signature algorithm.
			return SBConstants.__Global.SB_ALGORITHM_DGST_SHA1;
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
