namespace SBPKCS7
{
	public class __Global
	{
		public const int SB_PKCS7_ERROR_INVALID_ASN_DATA = 7681;

		public static void RaisePKCS7Error(int ErrorCode)
		{
			if (ErrorCode != 0)
				throw new EElPKCS7Error("PKCS#7 error#" + ErrorCode, ErrorCode);
		}

		/// <summary>
		/// Reads the attributes of Tag, a SET OF Attribute (RFC 2986 [0] attributes), appending each
		/// OID with the full DER of every value.
		/// </summary>
		public static bool ProcessAttributes(SBASN1Tree.TElASN1CustomTag Tag, SBPKCS7Utils.TElPKCS7Attributes Attributes)
		{
			if (!Tag.IsConstrained)
				return false;
			SBASN1Tree.TElASN1ConstrainedTag Set = Tag as SBASN1Tree.TElASN1ConstrainedTag;
			for (int i = 0; i < Set.Count; i++)
			{
				SBASN1Tree.TElASN1ConstrainedTag Attr = Set.GetField(i) as SBASN1Tree.TElASN1ConstrainedTag;
				if ((Attr == null) || !Attr.CheckType(SBASN1.__Global.SB_ASN1_SEQUENCE, true) || (Attr.Count != 2) ||
					!Attr.GetField(0).CheckType(SBASN1.__Global.SB_ASN1_OID, false) || !Attr.GetField(1).CheckType(0x31, true))
					return false;
				Attributes.Count = Attributes.Count + 1;
				Attributes[Attributes.Count - 1] = (Attr.GetField(0) as SBASN1Tree.TElASN1SimpleTag).Content;
				SBASN1Tree.TElASN1ConstrainedTag Values = Attr.GetField(1) as SBASN1Tree.TElASN1ConstrainedTag;
				for (int j = 0; j < Values.Count; j++)
				{
					byte[] Value = null;
					int Size = 0;
					Values.GetField(j).SaveToBuffer(ref Value, ref Size);
					SBUtils.__Global.SetLength(ref Value, Size);
					Values.GetField(j).SaveToBuffer(ref Value, ref Size);
					Attributes.get_Values(Attributes.Count - 1).Add(Value);
				}
			}
			return true;
		}
	}
}
