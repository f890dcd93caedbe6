/*
 * Wraps one bzlib stream state in a value type for the bzip2 unit.
 */
namespace SBBzip2
{
	public struct TBzip2Context
	{
		public SBBzip2Types.bz_stream strm;
	}
}
