using System.Collections.Generic;
using SBASN1Tree;

namespace SBRDN
{
	/// <summary>
	/// An ordered list of (OID, value, tag, group) entries: a distinguished name whose entries
	/// with one group form one RDN SET, or a plain property list.
	/// </summary>
	public class TElRelativeDistinguishedName
	{
		private List<byte[]> FOIDs = new List<byte[]>();
		private List<byte[]> FValues = new List<byte[]>();
		private List<byte> FTags = new List<byte>();
		private List<int> FGroups = new List<int>();

		public TElRelativeDistinguishedName()
		{
		}

		// A new entry gets its index as group, which no earlier entry can hold, so it starts its own SET.
		public int Add(byte[] OID, byte[] Value, byte Tag)
		{
			FOIDs.Add(SBUtils.__Global.CloneBuffer(OID));
			FValues.Add(SBUtils.__Global.CloneBuffer(Value));
			FTags.Add(Tag);
			FGroups.Add(FGroups.Count);
			return FOIDs.Count - 1;
		}

		public void Clear()
		{
			FOIDs.Clear();
			FValues.Clear();
			FTags.Clear();
			FGroups.Clear();
		}

		public void Assign(TElRelativeDistinguishedName Source)
		{
			Clear();
			for (int I = 0; I < Source.Count; I++)
				set_Groups(Add(Source.FOIDs[I], Source.FValues[I], Source.FTags[I]), Source.FGroups[I]);
		}

		public byte[] get_OIDs(int Index)
		{
			return FOIDs[Index];
		}

		public void set_OIDs(int Index, byte[] Value)
		{
			FOIDs[Index] = SBUtils.__Global.CloneBuffer(Value);
		}

		public byte get_Tags(int Index)
		{
			return FTags[Index];
		}

		public void set_Tags(int Index, byte Value)
		{
			FTags[Index] = Value;
		}

		public void set_Groups(int Index, int Value)
		{
			FGroups[Index] = Value;
		}

		/// <summary>
		/// Writes the Name SEQUENCE into Tag. A tag of 0 marks a value stored as a whole DER element
		/// (a constructed value read by LoadFromTag), or else a plain string.
		/// </summary>
		public bool SaveToTag(TElASN1ConstrainedTag Tag)
		{
			TElASN1ConstrainedTag RDN = null;
			Tag.TagId = SBASN1.__Global.SB_ASN1_SEQUENCE;
			for (int I = 0; I < Count; I++)
			{
				if (I == 0 || FGroups[I] != FGroups[I - 1])
				{
					RDN = (TElASN1ConstrainedTag)Tag.GetField(Tag.AddField(true));
					RDN.TagId = SBASN1.__Global.SB_ASN1_SET;
				}
				TElASN1ConstrainedTag Attr = (TElASN1ConstrainedTag)RDN.GetField(RDN.AddField(true));
				Attr.TagId = SBASN1.__Global.SB_ASN1_SEQUENCE;
				TElASN1SimpleTag Field = (TElASN1SimpleTag)Attr.GetField(Attr.AddField(false));
				Field.TagId = SBASN1.__Global.SB_ASN1_OID;
				Field.Content = FOIDs[I];
				Field = (TElASN1SimpleTag)Attr.GetField(Attr.AddField(false));
				Field.Content = FValues[I];
				if (FTags[I] != 0)
					Field.TagId = FTags[I];
				else if (IsEncodedElement(FValues[I]))
					Field.WriteHeader = false;
				else if (SBUtils.__Global.CompareContent(FOIDs[I], SBUtils.__Global.SB_CERT_OID_EMAIL))
					Field.TagId = SBASN1.__Global.SB_ASN1_IA5STRING;
				else
					Field.TagId = SBASN1.__Global.SB_ASN1_PRINTABLESTRING;
			}
			return true;
		}

		private static bool IsEncodedElement(byte[] Value)
		{
			if (Value.Length < 2 || (Value[0] & 0x20) == 0)
				return false;
			TElASN1ConstrainedTag Tag = new TElASN1ConstrainedTag();
			try
			{
				return Tag.LoadFromBuffer(Value) && Tag.Count == 1 && Tag.GetField(0).TagSize == Value.Length;
			}
			finally
			{
				object TagObject = Tag;
				SBUtils.__Global.FreeAndNil(ref TagObject);
			}
		}

		/// <summary>
		/// Reads a Name SEQUENCE: the index of each SET becomes the group of its attributes;
		/// primitive values keep their tag, constructed ones are stored whole with tag 0.
		/// </summary>
		public bool LoadFromTag(TElASN1ConstrainedTag Tag, bool Reserved)
		{
			Clear();
			for (int I = 0; I < Tag.Count; I++)
			{
				TElASN1ConstrainedTag RDN = Tag.GetField(I) as TElASN1ConstrainedTag;
				if (RDN == null || !RDN.CheckType(SBASN1.__Global.SB_ASN1_SET, true))
					return false;
				for (int K = 0; K < RDN.Count; K++)
				{
					TElASN1ConstrainedTag Attr = RDN.GetField(K) as TElASN1ConstrainedTag;
					if (Attr == null || !Attr.CheckType(SBASN1.__Global.SB_ASN1_SEQUENCE, true) || Attr.Count != 2 ||
						!Attr.GetField(0).CheckType(SBASN1.__Global.SB_ASN1_OID, false))
						return false;
					byte[] OID = ((TElASN1SimpleTag)Attr.GetField(0)).Content;
					if (Attr.GetField(1).IsConstrained)
						{
						byte[] Value = null;
						int Size = 0;
						Attr.GetField(1).SaveToBuffer(ref Value, ref Size);
						SBUtils.__Global.SetLength(ref Value, Size);
						Attr.GetField(1).SaveToBuffer(ref Value, ref Size);
						set_Groups(Add(OID, Value, 0), I);
					}
					else
						set_Groups(Add(OID, ((TElASN1SimpleTag)Attr.GetField(1)).Content, Attr.GetField(1).TagId), I);
				}
			}
			return true;
		}

		public int Count
		{
			get { return FOIDs.Count; }
			set
			{
				while (FOIDs.Count > value)
				{
					FOIDs.RemoveAt(FOIDs.Count - 1);
					FValues.RemoveAt(FValues.Count - 1);
					FTags.RemoveAt(FTags.Count - 1);
					FGroups.RemoveAt(FGroups.Count - 1);
				}
				while (FOIDs.Count < value)
					Add(SBUtils.__Global.EmptyBuffer, SBUtils.__Global.EmptyBuffer, 0);
			}
		}

		public byte[] this[int Index]
		{
			get { return FValues[Index]; }
			set { FValues[Index] = SBUtils.__Global.CloneBuffer(value); }
		}
	}
}
