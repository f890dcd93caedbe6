/*
 * Control base class that adds nothing to the component base.
 */
namespace SBUtils
{
	public class TSBControlBase : TSBComponentBase
	{
		public TSBControlBase() : base()
		{
		}
	}
}
