namespace SBX509Ext
{
	//type
	
	public class TElNetscapeCAPolicy : TElNetscapeString
	{
		/// <summary>
		/// Adds no behaviour; only the distinct type sets it apart from the base string extension.
		/// </summary>
		public TElNetscapeCAPolicy() : base()
		{
		}
	}

	public class TElNetscapeBaseURL : TElNetscapeString
	{
	}

	public class TElNetscapeRevokeURL : TElNetscapeString
	{
	}

	public class TElNetscapeCARevokeURL : TElNetscapeString
	{
	}

	public class TElNetscapeRenewalURL : TElNetscapeString
	{
	}

	public class TElNetscapeServerName : TElNetscapeString
	{
	}

	public class TElNetscapeComment : TElNetscapeString
	{
	}

	public class TElCommonName : TElNetscapeString
	{
	}
}
