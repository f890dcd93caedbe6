/*
 * A TElNetscapeString subtype that declares no members of its own.
 */
namespace SBX509Ext
{
	public class TElNetscapeRenewalURL : TElNetscapeString
	{
	}
}
