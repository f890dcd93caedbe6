/*
 * Holds a user notice: organization, explicit text and an array of notice numbers.
 * NoticeNumbersCount resizes the array through SetLength, and the indexer reads or writes one
 * element, so set the count before indexing. An index outside the current length throws.
 */
namespace SBX509Ext
{
	public class TElUserNotice
	{
		protected internal string FOrganization;
		protected internal string FExplicitText;
		protected internal int[] FNoticeNumbers = new int[0];

		public string Organization
		{
			get { return FOrganization; }
			set { FOrganization = value; }
		}

		public string ExplicitText
		{
			get { return FExplicitText; }
			set { FExplicitText = value; }
		}

		public int NoticeNumbersCount
		{
			get { return FNoticeNumbers.Length; }
			set { SBUtils.__Global.SetLength(ref FNoticeNumbers, value); }
		}

		public int this[int Index]
		{
			get { return FNoticeNumbers[Index]; }
			set { FNoticeNumbers[Index] = value; }
		}
	}
}
