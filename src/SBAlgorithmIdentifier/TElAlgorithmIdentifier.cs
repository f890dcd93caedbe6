/*
 * Base for AlgorithmIdentifier values that move between an ASN.1 tree and an OID, a numeric
 * algorithm code and subclass parameters. CreateFromTag maps field 0's OID to a code and then to a
 * subclass. LoadFromTag sets the OID before LoadParameters reads the rest. Saving builds a
 * SEQUENCE with the OID as field 0, lets SaveParameters append already-encoded parameter bytes,
 * and serialises through a temporary tree.
 */
using SBASN1Tree;

namespace SBAlgorithmIdentifier
{
	/// <summary>
	/// An AlgorithmIdentifier: the OID with its numeric code and the parameters the subclass
	/// carries.
	/// </summary>
	public abstract class TElAlgorithmIdentifier
	{
		internal byte[] FAlgorithmOID;
		internal int FAlgorithm;

		// Public-key codes first, as SBX509.__Global.ReadAlgorithmIdentifier does.
		internal static int GetAlgorithmByOID(byte[] OID)
		{
			// Public-key lookup comes first, and the signature table is consulted only when that
			// lookup gives SB_ALGORITHM_UNKNOWN.
			int Result = SBUtils.__Global.GetPKAlgorithmByOID(OID);
			if (Result == SBConstants.__Global.SB_ALGORITHM_UNKNOWN)
				Result = SBUtils.__Global.GetSigAlgorithmByOID(OID);
			return Result;
		}

		internal virtual void SetAlgorithmOID(byte[] Value)
		{
			// The subclass decides which OIDs it accepts. A rejected OID throws and leaves both
			// the OID and the code unchanged.
			if (!CheckAlgorithmOID(Value))
				throw new EElAlgorithmIdentifierError("Invalid algorithm identifier");
			// A copy is stored, and the code is derived from it, so the two always change
			// together.
			FAlgorithmOID = SBUtils.__Global.CloneBuffer(Value);
			FAlgorithm = GetAlgorithmByOID(Value);
		}

		internal void SetAlgorithm(int Value)
		{
			// An empty result from the public-key table falls back to the signature table. The OID
			// then still goes through CheckAlgorithmOID, so a code the subclass rejects throws.
			byte[] OID = SBUtils.__Global.GetOIDByPKAlgorithm(Value);
			if (OID.Length == 0)
				OID = SBUtils.__Global.GetOIDBySigAlgorithm(Value);
			SetAlgorithmOID(OID);
		}

		internal abstract bool CheckAlgorithmOID(byte[] OID);

		/// <summary>
		/// Tag is the whole AlgorithmIdentifier SEQUENCE; field 0 is the OID.
		/// </summary>
		internal abstract void LoadParameters(TElASN1ConstrainedTag Tag);

		/// <summary>
		/// Field 0 is already written; adds the parameters as field 1, or nothing.
		/// </summary>
		internal abstract void SaveParameters(TElASN1ConstrainedTag Tag);

		internal virtual bool GetIsSignatureAlgorithm()
		{
			return false;
		}

		internal virtual bool GetIsPublicKeyAlgorithm()
		{
			return false;
		}

		internal virtual bool GetIsEncryptionAlgorithm()
		{
			return false;
		}

		internal virtual int GetSignatureHashAlgorithm()
		{
			return SBConstants.__Global.SB_ALGORITHM_UNKNOWN;
		}

		internal void LoadFromTag(TElASN1ConstrainedTag Tag)
		{
			// The OID is stored first because LoadParameters may depend on FAlgorithm, as the DSA
			// subclass does.
			SetAlgorithmOID(((TElASN1SimpleTag)Tag.GetField(0)).Content);
			LoadParameters(Tag);
		}

		internal void SaveToTag(TElASN1ConstrainedTag Tag)
		{
			// Assumes an empty tag, since the OID is expected at index 0.
			Tag.TagId = SBASN1.__Global.SB_ASN1_SEQUENCE;
			Tag.AddField(false);
			Tag.GetField(0).TagId = SBASN1.__Global.SB_ASN1_OID;
			((TElASN1SimpleTag)Tag.GetField(0)).Content = SBUtils.__Global.CloneBuffer(FAlgorithmOID);
			SaveParameters(Tag);
		}

		// Appends an already DER-encoded element as the next field.
		internal static void AddEncodedField(TElASN1ConstrainedTag Tag, byte[] Encoded)
		{
			// With WriteHeader false the Content bytes are emitted verbatim as a whole element.
			TElASN1SimpleTag Field = (TElASN1SimpleTag)Tag.GetField(Tag.AddField(false));
			Field.WriteHeader = false;
			Field.Content = Encoded;
		}

		// DER INTEGER content read as an unsigned big-endian number.
		internal static byte[] ReadUnsigned(TElASN1CustomTag Tag)
		{
			byte[] Content = ((TElASN1SimpleTag)Tag).Content;
			int I = 0;
			// Leading zero bytes are dropped but at least one byte is kept: 00 80 becomes 80, and
			// 00 stays 00.
			while (I < Content.Length - 1 && Content[I] == 0)
				I++;
			return SBUtils.__Global.CloneBuffer(Content, I, Content.Length - I);
		}

		internal static byte[] GetEncoded(TElASN1CustomTag Tag)
		{
			byte[] Result = null;
			int Size = 0;
			// The first call, with Size 0, obtains the needed size. The array is then sized to it
			// and the second call fills it.
			Tag.SaveToBuffer(ref Result, ref Size);
			SBUtils.__Global.SetLength(ref Result, Size);
			Tag.SaveToBuffer(ref Result, ref Size);
			return Result;
		}

		public virtual void Assign(TElAlgorithmIdentifier Source)
		{
			FAlgorithmOID = SBUtils.__Global.CloneBuffer(Source.FAlgorithmOID);
			FAlgorithm = Source.FAlgorithm;
		}

		public static TElAlgorithmIdentifier CreateByAlgorithm(int Algorithm)
		{
			TElAlgorithmIdentifier Result;
			// Each code is mapped to the class that accepts it. Any code not listed gives null
			// instead of an exception.
			switch (Algorithm)
			{
				case 0:
				case 1:
				case 2:
				case 3:
				case 7:
				case 8:
				case 9:
				case 10:
				case 13:
					Result = new TElRSAAlgorithmIdentifier();
					break;
				case 11:
					Result = new TElRSAPSSAlgorithmIdentifier();
					break;
				case 12:
					Result = new TElRSAOAEPAlgorithmIdentifier();
					break;
				case 4:
				case 5:
					Result = new TElDSAAlgorithmIdentifier();
					break;
				case 6:
					Result = new TElDHAlgorithmIdentifier();
					break;
				case 21:
					Result = new TElECAlgorithmIdentifier();
					break;
				case 15:
				case 16:
				case 17:
				case 18:
				case 19:
				case 20:
				case 22:
					Result = new TElECDSAAlgorithmIdentifier();
					break;
				default:
					return null;
			}
			// Setting Algorithm after the constructor replaces the constructor's default code and
			// validates the OID again for that class.
			Result.Algorithm = Algorithm;
			return Result;
		}

		public static TElAlgorithmIdentifier CreateFromTag(TElASN1ConstrainedTag Tag)
		{
			// Field 0 must be a primitive OID before any class is chosen.
			if (Tag == null || Tag.Count < 1 || !Tag.GetField(0).CheckType(SBASN1.__Global.SB_ASN1_OID, false))
				throw new EElAlgorithmIdentifierError("Invalid algorithm identifier");
			// An OID unknown to both tables becomes SB_ALGORITHM_UNKNOWN, which reaches the
			// default case and so ends in the "Unknown" error.
			TElAlgorithmIdentifier Result = CreateByAlgorithm(GetAlgorithmByOID(((TElASN1SimpleTag)Tag.GetField(0)).Content));
			if (Result == null)
				throw new EElAlgorithmIdentifierError("Unknown algorithm identifier");
			Result.LoadFromTag(Tag);
			return Result;
		}

		public bool SaveToBuffer(ref byte[] Buffer, ref int Size)
		{
			// The temporary tree exists only for this call and is freed even when saving throws.
			TElASN1ConstrainedTag Tag = new TElASN1ConstrainedTag();
			try
			{
				SaveToTag(Tag);
				return Tag.SaveToBuffer(ref Buffer, ref Size);
			}
			finally
			{
				object TagObject = Tag;
				SBUtils.__Global.FreeAndNil(ref TagObject);
			}
		}

		public int Algorithm
		{
			get { return FAlgorithm; }
			set { SetAlgorithm(value); }
		}

		public byte[] AlgorithmOID
		{
			get { return FAlgorithmOID; }
			set { SetAlgorithmOID(value); }
		}

		public bool IsSignatureAlgorithm
		{
			get { return GetIsSignatureAlgorithm(); }
		}

		public int SignatureHashAlgorithm
		{
			get { return GetSignatureHashAlgorithm(); }
		}
	}
}
