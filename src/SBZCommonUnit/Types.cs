namespace SBZCommonUnit
{
	public delegate byte[] TAlloc(byte[] AppData, int Items, int Size);

	public delegate void TFree(byte[] AppData, byte[] Block);

	public struct ptr_table_s
	{
	}
}
