/*
 * Models the EC public-key algorithm identifier, whose parameter is a named-curve OID, a NULL, or
 * a full curve SEQUENCE. LoadParameters chooses among these by the type of field 1.
 * LoadSpecifiedCurve validates and unpacks the field, the curve coefficients, the base point, the
 * order and the optional cofactor and hash. SaveParameters writes back whichever form the flags
 * and fields select, with WriteSpecifiedCurve rebuilding the full SEQUENCE. Every check failure
 * throws the same parameters error through Check.
 */
using SBASN1Tree;

namespace SBAlgorithmIdentifier
{
	/// <summary>
	/// id-ecPublicKey with ECParameters: a named curve, NULL (implicitlyCA) or a specified curve
	/// (RFC 3279, X9.62). X and Y are only carried.
	/// </summary>
	public class TElECAlgorithmIdentifier : TElAlgorithmIdentifier
	{
		/// <summary>
		/// The byte fields hold raw contents: A, B and Base as octet-string bytes and P and N as
		/// unsigned magnitudes.
		/// </summary>
		internal byte[] FCurve, FFieldID, FBasis, FP, FN, FA, FB, FX, FY, FBase, FSeed;
		internal int FVersion, FH, FHashAlgorithm, FFieldType, FK1, FK2, FK3, FM;
		internal bool FSpecifiedCurve, FImplicitCurve, FCompressPoints, FHybridPoints;
		public TElECAlgorithmIdentifier() : base()
		{
			SetAlgorithm(21);
			FCurve = FFieldID = FBasis = FP = FN = FA = FB = FX = FY = FBase = FSeed = SBUtils.__Global.EmptyBuffer;
			// Version 1 is what WriteSpecifiedCurve writes unless a loaded curve supplies another.
			FVersion = 1;
			// SBX509 copies this hash into TElECParameters, whose setter refuses the unknown code.
			FHashAlgorithm = SBConstants.__Global.SB_ALGORITHM_DGST_SHA1;
			// Differs from the 0x6001 and 0x6002 that LoadSpecifiedCurve sets. WriteSpecifiedCurve
			// writes the SB_OID_FLD_TYPE_FP form for anything but 0x6002.
			FFieldType = 0x6000;
		}

		private static void Check(bool Condition)
		{
			if (!Condition)
				throw new EElAlgorithmIdentifierError("Invalid algorithm identifier parameters");
		}

		internal override bool CheckAlgorithmOID(byte[] OID)
		{
			return SBUtils.__Global.CompareContent(OID, SBConstants.__Global.SB_OID_EC_KEY);
		}

		internal override void LoadParameters(TElASN1ConstrainedTag Tag)
		{
			// Exactly an OID and one parameters element are required, so absent parameters fail
			// here.
			Check(Tag.Count == 2);
			TElASN1CustomTag Params = Tag.GetField(1);
			// Both flags are cleared first so that a reused object reflects only the form just
			// read.
			FSpecifiedCurve = false;
			FImplicitCurve = false;
			// The named curve keeps the tag's content array itself, not a copy.
			if (Params.CheckType(SBASN1.__Global.SB_ASN1_OID, false))
				FCurve = ((TElASN1SimpleTag)Params).Content;
			else if (Params.CheckType(SBASN1.__Global.SB_ASN1_NULL, false))
				FImplicitCurve = true;
			else
			{
				Check(Params.CheckType(SBASN1.__Global.SB_ASN1_SEQUENCE, true));
				LoadSpecifiedCurve((TElASN1ConstrainedTag)Params);
			}
		}

		private void LoadSpecifiedCurve(TElASN1ConstrainedTag Seq)
		{
			// The first five fields must be version, fieldID, curve, base point and order.
			// Anything after them is examined by the loop at the end.
			Check(Seq.Count >= 5 && Seq.GetField(0).CheckType(SBASN1.__Global.SB_ASN1_INTEGER, false) &&
				Seq.GetField(1).CheckType(SBASN1.__Global.SB_ASN1_SEQUENCE, true) &&
				Seq.GetField(2).CheckType(SBASN1.__Global.SB_ASN1_SEQUENCE, true) &&
				Seq.GetField(3).CheckType(SBASN1.__Global.SB_ASN1_OCTETSTRING, false) &&
				Seq.GetField(4).CheckType(SBASN1.__Global.SB_ASN1_INTEGER, false));
			// ASN1ReadInteger reads the content as signed big-endian and casts it to int.
			FVersion = SBASN1Tree.__Global.ASN1ReadInteger((TElASN1SimpleTag)Seq.GetField(0));
			TElASN1ConstrainedTag Field = (TElASN1ConstrainedTag)Seq.GetField(1);
			Check(Field.Count == 2 && Field.GetField(0).CheckType(SBASN1.__Global.SB_ASN1_OID, false));
			FFieldID = ((TElASN1SimpleTag)Field.GetField(0)).Content;
			// The SB_OID_FLD_TYPE_FP field carries a single INTEGER, read as an unsigned magnitude
			// into P.
			if (SBUtils.__Global.CompareContent(FFieldID, SBConstants.__Global.SB_OID_FLD_TYPE_FP))
			{
				Check(Field.GetField(1).CheckType(SBASN1.__Global.SB_ASN1_INTEGER, false));
				FP = ReadUnsigned(Field.GetField(1));
				FFieldType = 0x6001;
			}
			else
			{
				// Any other field OID must be SB_OID_FLD_TYPE_F2M, whose SEQUENCE holds m, a basis
				// OID and the basis parameters.
				TElASN1ConstrainedTag Char2 = Field.GetField(1) as TElASN1ConstrainedTag;
				Check(SBUtils.__Global.CompareContent(FFieldID, SBConstants.__Global.SB_OID_FLD_TYPE_F2M) && Char2 != null &&
					Char2.Count == 3 && Char2.GetField(0).CheckType(SBASN1.__Global.SB_ASN1_INTEGER, false) &&
					Char2.GetField(1).CheckType(SBASN1.__Global.SB_ASN1_OID, false));
				FM = SBASN1Tree.__Global.ASN1ReadInteger((TElASN1SimpleTag)Char2.GetField(0));
				FBasis = ((TElASN1SimpleTag)Char2.GetField(1)).Content;
				TElASN1ConstrainedTag Pentanomial = Char2.GetField(2) as TElASN1ConstrainedTag;
				// The SB_OID_FLD_BASIS_T basis has one INTEGER, so K2 and K3 are zeroed.
				// WriteSpecifiedCurve relies on those zeros to choose this form again.
				if (SBUtils.__Global.CompareContent(FBasis, SBConstants.__Global.SB_OID_FLD_BASIS_T))
				{
					Check(Char2.GetField(2).CheckType(SBASN1.__Global.SB_ASN1_INTEGER, false));
					FK1 = SBASN1Tree.__Global.ASN1ReadInteger((TElASN1SimpleTag)Char2.GetField(2));
					FK2 = 0;
					FK3 = 0;
				}
				else
				{
					// Any other basis must be SB_OID_FLD_BASIS_P with a SEQUENCE of exactly three
					// INTEGERs.
					Check(SBUtils.__Global.CompareContent(FBasis, SBConstants.__Global.SB_OID_FLD_BASIS_P) && Pentanomial != null &&
						Pentanomial.Count == 3 && Pentanomial.GetField(0).CheckType(SBASN1.__Global.SB_ASN1_INTEGER, false) &&
						Pentanomial.GetField(1).CheckType(SBASN1.__Global.SB_ASN1_INTEGER, false) &&
						Pentanomial.GetField(2).CheckType(SBASN1.__Global.SB_ASN1_INTEGER, false));
					FK1 = SBASN1Tree.__Global.ASN1ReadInteger((TElASN1SimpleTag)Pentanomial.GetField(0));
					FK2 = SBASN1Tree.__Global.ASN1ReadInteger((TElASN1SimpleTag)Pentanomial.GetField(1));
					FK3 = SBASN1Tree.__Global.ASN1ReadInteger((TElASN1SimpleTag)Pentanomial.GetField(2));
				}
				// P is emptied because this field type has no prime.
				FP = SBUtils.__Global.EmptyBuffer;
				FFieldType = 0x6002;
			}
			TElASN1ConstrainedTag Curve = (TElASN1ConstrainedTag)Seq.GetField(2);
			// The curve is a and b as OCTET STRINGs, optionally followed by a seed BIT STRING.
			Check((Curve.Count == 2 || (Curve.Count == 3 && Curve.GetField(2).CheckType(SBASN1.__Global.SB_ASN1_BITSTRING, false))) &&
				Curve.GetField(0).CheckType(SBASN1.__Global.SB_ASN1_OCTETSTRING, false) &&
				Curve.GetField(1).CheckType(SBASN1.__Global.SB_ASN1_OCTETSTRING, false));
			FA = ((TElASN1SimpleTag)Curve.GetField(0)).Content;
			FB = ((TElASN1SimpleTag)Curve.GetField(1)).Content;
			FSeed = SBUtils.__Global.EmptyBuffer;
			// The first octet of a BIT STRING is the unused-bits count.
			if (Curve.Count == 3)
				FSeed = SBUtils.__Global.CloneBuffer(((TElASN1SimpleTag)Curve.GetField(2)).Content, 1, ((TElASN1SimpleTag)Curve.GetField(2)).Content.Length - 1);
			FBase = ((TElASN1SimpleTag)Seq.GetField(3)).Content;
			FN = ReadUnsigned(Seq.GetField(4));
			FH = 0;
			// Each extra INTEGER sets H, and a later one overwrites an earlier one. Any other
			// extra field must be a SEQUENCE starting with an OID, which names the hash. Without
			// one, FHashAlgorithm keeps its previous value, which is SHA-1 on a fresh object.
			for (int I = 5; I < Seq.Count; I++)
				if (Seq.GetField(I).CheckType(SBASN1.__Global.SB_ASN1_INTEGER, false))
					FH = SBASN1Tree.__Global.ASN1ReadInteger((TElASN1SimpleTag)Seq.GetField(I));
				else
				{
					TElASN1ConstrainedTag Hash = Seq.GetField(I) as TElASN1ConstrainedTag;
					Check(Hash != null && Hash.CheckType(SBASN1.__Global.SB_ASN1_SEQUENCE, true) && Hash.Count > 0 &&
						Hash.GetField(0).CheckType(SBASN1.__Global.SB_ASN1_OID, false));
					FHashAlgorithm = SBUtils.__Global.GetHashAlgorithmByOID(((TElASN1SimpleTag)Hash.GetField(0)).Content);
				}
			// Set only after every check has passed, so a throw leaves the flag false as cleared
			// in LoadParameters.
			FSpecifiedCurve = true;
		}

		internal override void SaveParameters(TElASN1ConstrainedTag Tag)
		{
			// A specified curve takes priority, then a non-empty named curve, and otherwise NULL
			// is written. ImplicitCurve is not consulted.
			if (FSpecifiedCurve)
				AddEncodedField(Tag, WriteSpecifiedCurve());
			else if (FCurve.Length > 0)
				AddEncodedField(Tag, SBASN1.__Global.WriteOID(FCurve));
			else
				AddEncodedField(Tag, SBASN1.__Global.WriteNULL());
		}

		private byte[] WriteSpecifiedCurve()
		{
			byte[] Field;
			if (FFieldType == 0x6002)
			{
				byte[] Basis;
				// Either zero selects the one-integer basis form, so a pentanomial needs both K2
				// and K3 non-zero.
				if (FK2 == 0 || FK3 == 0)
					Basis = SBASN1.__Global.WriteSequence(new byte[][] { SBASN1.__Global.WriteInteger(FM, SBASN1.__Global.SB_ASN1_INTEGER),
						SBASN1.__Global.WriteOID(SBConstants.__Global.SB_OID_FLD_BASIS_T), SBASN1.__Global.WriteInteger(FK1, SBASN1.__Global.SB_ASN1_INTEGER) });
				else
					Basis = SBASN1.__Global.WriteSequence(new byte[][] { SBASN1.__Global.WriteInteger(FM, SBASN1.__Global.SB_ASN1_INTEGER),
						SBASN1.__Global.WriteOID(SBConstants.__Global.SB_OID_FLD_BASIS_P), SBASN1.__Global.WriteSequence(new byte[][] {
						SBASN1.__Global.WriteInteger(FK1, SBASN1.__Global.SB_ASN1_INTEGER), SBASN1.__Global.WriteInteger(FK2, SBASN1.__Global.SB_ASN1_INTEGER),
						SBASN1.__Global.WriteInteger(FK3, SBASN1.__Global.SB_ASN1_INTEGER) }) });
				Field = SBASN1.__Global.WriteSequence(new byte[][] { SBASN1.__Global.WriteOID(SBConstants.__Global.SB_OID_FLD_TYPE_F2M), Basis });
			}
			else
				Field = SBASN1.__Global.WriteSequence(new byte[][] { SBASN1.__Global.WriteOID(SBConstants.__Global.SB_OID_FLD_TYPE_FP),
					SBASN1.__Global.WriteInteger(FP, SBASN1.__Global.SB_ASN1_INTEGER) });
			// A null element is skipped by the SEQUENCE writer, so an empty seed leaves the curve
			// with two fields.
			byte[] Curve = SBASN1.__Global.WriteSequence(new byte[][] { SBASN1.__Global.WriteOctetString(FA), SBASN1.__Global.WriteOctetString(FB),
				FSeed.Length > 0 ? SBASN1.__Global.WriteBitString(FSeed) : null });
			// The cofactor is written only when positive, and the hash only when known, as a
			// SEQUENCE of its OID and NULL. The int overload encodes Version as two's complement,
			// so 1 becomes 01.
			return SBASN1.__Global.WriteSequence(new byte[][] { SBASN1.__Global.WriteInteger(FVersion, SBASN1.__Global.SB_ASN1_INTEGER), Field, Curve,
				SBASN1.__Global.WriteOctetString(FBase), SBASN1.__Global.WriteInteger(FN, SBASN1.__Global.SB_ASN1_INTEGER),
				FH > 0 ? SBASN1.__Global.WriteInteger(FH, SBASN1.__Global.SB_ASN1_INTEGER) : null,
				FHashAlgorithm != SBConstants.__Global.SB_ALGORITHM_UNKNOWN ? SBASN1.__Global.WriteSequence(new byte[][] {
				SBASN1.__Global.WriteOID(SBUtils.__Global.GetOIDByHashAlgorithm(FHashAlgorithm)), SBASN1.__Global.WriteNULL() }) : null });
		}

		public byte[] Curve
		{
			get { return FCurve; }
			// Array setters store copies, while getters return the held array itself.
			set { FCurve = SBUtils.__Global.CloneBuffer(value); }
		}

		public byte[] FieldID
		{
			get { return FFieldID; }
			set { FFieldID = SBUtils.__Global.CloneBuffer(value); }
		}

		public byte[] Basis
		{
			get { return FBasis; }
			set { FBasis = SBUtils.__Global.CloneBuffer(value); }
		}

		public byte[] P
		{
			get { return FP; }
			set { FP = SBUtils.__Global.CloneBuffer(value); }
		}

		public byte[] N
		{
			get { return FN; }
			set { FN = SBUtils.__Global.CloneBuffer(value); }
		}

		public byte[] A
		{
			get { return FA; }
			set { FA = SBUtils.__Global.CloneBuffer(value); }
		}

		public byte[] B
		{
			get { return FB; }
			set { FB = SBUtils.__Global.CloneBuffer(value); }
		}

		public byte[] X
		{
			get { return FX; }
			set { FX = SBUtils.__Global.CloneBuffer(value); }
		}

		public byte[] Y
		{
			get { return FY; }
			set { FY = SBUtils.__Global.CloneBuffer(value); }
		}

		public byte[] Base
		{
			get { return FBase; }
			set { FBase = SBUtils.__Global.CloneBuffer(value); }
		}

		public byte[] Seed
		{
			get { return FSeed; }
			set { FSeed = SBUtils.__Global.CloneBuffer(value); }
		}

		public int Version
		{
			get { return FVersion; }
			set { FVersion = value; }
		}

		public int H
		{
			get { return FH; }
			set { FH = value; }
		}

		public int HashAlgorithm
		{
			get { return FHashAlgorithm; }
			set { FHashAlgorithm = value; }
		}

		public int FieldType
		{
			get { return FFieldType; }
			set { FFieldType = value; }
		}

		public int K1
		{
			get { return FK1; }
			set { FK1 = value; }
		}

		public int K2
		{
			get { return FK2; }
			set { FK2 = value; }
		}

		public int K3
		{
			get { return FK3; }
			set { FK3 = value; }
		}

		public int M
		{
			get { return FM; }
			set { FM = value; }
		}

		/// <summary>
		/// The flags are plain switches: setting SpecifiedCurve makes SaveParameters write the full
		/// curve from the current fields, whatever was loaded.
		/// </summary>
		public bool SpecifiedCurve
		{
			get { return FSpecifiedCurve; }
			set { FSpecifiedCurve = value; }
		}

		public bool ImplicitCurve
		{
			get { return FImplicitCurve; }
			set { FImplicitCurve = value; }
		}

		public bool CompressPoints
		{
			get { return FCompressPoints; }
			set { FCompressPoints = value; }
		}

		public bool HybridPoints
		{
			get { return FHybridPoints; }
			set { FHybridPoints = value; }
		}
	}
}
