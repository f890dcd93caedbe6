/*
 * Progress callback that gets a total, a current position and caller data, and returns a bool.
 */
namespace SBUtils
{
	public delegate bool TSBProgressFunc(long Total, long Current, object Data);
}
