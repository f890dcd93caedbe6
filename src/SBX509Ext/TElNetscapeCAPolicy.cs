/*
 * Declares only a parameterless constructor, which calls the base one.
 */
namespace SBX509Ext
{
	public class TElNetscapeCAPolicy : TElNetscapeString
	{
		public TElNetscapeCAPolicy() : base()
		{
		}
	}
}
