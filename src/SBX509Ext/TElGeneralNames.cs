using System.Collections.Generic;

namespace SBX509Ext
{
	/// <summary>
	/// A GeneralNames list, each name kept as its DER encoding.
	/// </summary>
	public class TElGeneralNames
	{
		protected internal List<byte[]> FNames = new List<byte[]>();

		public int Count
		{
			get { return FNames.Count; }
		}

		public void SaveToTag(SBASN1Tree.TElASN1ConstrainedTag Tag)
		{
			Tag.TagId = SBASN1.__Global.SB_ASN1_SEQUENCE;
			foreach (byte[] Name in FNames)
			{
				SBASN1Tree.TElASN1SimpleTag Field = Tag.GetField(Tag.AddField(false)) as SBASN1Tree.TElASN1SimpleTag;
				Field.WriteHeader = false;
				Field.Content = Name;
			}
		}
	}
}
