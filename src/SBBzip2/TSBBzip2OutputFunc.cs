/*
 * Callback that receives Count bytes of Buffer starting at Offset, along with a caller-chosen
 * Param.
 */
namespace SBBzip2
{
	public delegate bool TSBBzip2OutputFunc(byte[] Buffer, int Offset, int Count, object Param);
}
