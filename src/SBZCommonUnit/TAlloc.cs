/*
 * Delegate for an allocation callback given AppData, an item count and size.
 */
namespace SBZCommonUnit
{
	public delegate byte[] TAlloc(byte[] AppData, int Items, int Size);
}
