namespace SBX509
{
	/// <summary>
	/// The common fields of a distinguished name in a parsed form.
	/// </summary>
	public struct TName
	{
		public string Country;
		public string StateOrProvince;
		public string Locality;
		public string Organization;
		public string OrganizationUnit;
		public string CommonName;
		public string EMailAddress;
	}
}
