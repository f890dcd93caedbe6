/*
 * Same cursor as its base type with no added behavior. Elements are stored as ints.
 */
namespace SBBzip2Utils
{
	public class TSBByteArrayPointer : TSBArrayPointer
	{
		public TSBByteArrayPointer(TSBDataArray Base, string ParentName) : base(Base, ParentName)
		{
		}
	}
}
