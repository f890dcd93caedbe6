/*
 * Component base class that adds nothing to System.ComponentModel.Component.
 */
namespace SBUtils
{
	public class TSBComponentBase : System.ComponentModel.Component
	{
		public TSBComponentBase() : base()
		{
		}
	}
}
