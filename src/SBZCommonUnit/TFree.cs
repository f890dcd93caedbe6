/*
 * Delegate for a callback that releases Block, given AppData as well.
 */
namespace SBZCommonUnit
{
	public delegate void TFree(byte[] AppData, byte[] Block);
}
