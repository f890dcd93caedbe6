using SBRDN;

namespace SBMessages
{
	public partial class __Global
	{
		/// <summary>
		/// True when both names hold as many entries and every (OID, value) of Name1 occurs in
		/// Name2; tags, groups and order are not compared.
		/// </summary>
		public static bool CompareRDN(TElRelativeDistinguishedName Name1, TElRelativeDistinguishedName Name2)
		{
			if (Name1.Count != Name2.Count)
				return false;
			for (int I = 0; I < Name1.Count; I++)
			{
				bool Found = false;
				for (int J = 0; J < Name2.Count && !Found; J++)
					Found = SBUtils.__Global.CompareContent(Name1.get_OIDs(I), Name2.get_OIDs(J)) &&
						SBUtils.__Global.CompareContent(Name1[I], Name2[J]);
				if (!Found)
					return false;
			}
			return true;
		}
	}
}
