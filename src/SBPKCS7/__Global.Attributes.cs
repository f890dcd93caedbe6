using SBASN1Tree;
using SBPKCS7Utils;
using static SBASN1.__Global;

namespace SBPKCS7
{
	public partial class __Global
	{
		/// <summary>
		/// Reads a SET OF Attribute (RFC 2986 [0] attributes) into Attributes, appending each
		/// OID and the full DER of each of its values; elements of another shape are skipped.
		/// </summary>
		public static void ProcessAttributes(TElASN1CustomTag Tag, TElPKCS7Attributes Attributes)
		{
			TElASN1ConstrainedTag Attrs = Tag as TElASN1ConstrainedTag;
			if (Attrs == null)
				return;
			for (int i = 0; i < Attrs.Count; i++)
			{
				TElASN1ConstrainedTag Attr = Attrs.GetField(i) as TElASN1ConstrainedTag;
				if (Attr == null || !Attr.CheckType(SB_ASN1_SEQUENCE, true) || Attr.Count != 2 ||
					!Attr.GetField(0).CheckType(SB_ASN1_OBJECT, false) ||
					!Attr.GetField(1).CheckType(SB_ASN1_SET, true))
					continue;
				int Index = Attributes.Count;
				Attributes.Count = Index + 1;
				Attributes[Index] = (Attr.GetField(0) as TElASN1SimpleTag).Content;
				TElASN1ConstrainedTag Values = (TElASN1ConstrainedTag)Attr.GetField(1);
				for (int j = 0; j < Values.Count; j++)
				{
					byte[] Value = null;
					int Size = 0;
					Values.GetField(j).SaveToBuffer(ref Value, ref Size);
					SBUtils.__Global.SetLength(ref Value, Size);
					Values.GetField(j).SaveToBuffer(ref Value, ref Size);
					Attributes.get_Values(Index).Add(Value);
				}
			}
		}
	}
}
