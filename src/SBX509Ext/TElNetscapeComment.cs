/*
 * A TElNetscapeString subtype with no members of its own.
 */
namespace SBX509Ext
{
	public class TElNetscapeComment : TElNetscapeString
	{
	}
}
