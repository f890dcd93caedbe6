/*
 * Delegate taking a state object and a flush code, returning an int.
 */
namespace SBZCompressUnit
{
	public delegate int compress_func(object s, int flush);
}
