namespace SBX509Ext
{
	using SBX509;
	using SBASN1Tree;
	using SysUtils;
	
	
	using SBConstants;
	using SBUtils;
	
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
}
