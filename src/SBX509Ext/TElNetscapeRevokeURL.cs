/*
 * A TElNetscapeString subtype that adds no fields or methods.
 */
namespace SBX509Ext
{
	public class TElNetscapeRevokeURL : TElNetscapeString
	{
	}
}
