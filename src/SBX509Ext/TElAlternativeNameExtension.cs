namespace SBX509Ext
{
	/// <summary>
	/// An alternative-name extension; its OID is set by the user of the object, which serves
	/// other names than the issuer's too.
	/// </summary>
	public class TElAlternativeNameExtension : TElCustomExtension
	{
		public TElAlternativeNameExtension(bool IssuerAltName) : base()
		{
		}
	}
}
