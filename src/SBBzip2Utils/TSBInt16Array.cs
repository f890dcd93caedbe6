/*
 * Typed view over a TSBDataArray; reads narrow each stored element to short by a cast.
 */
namespace SBBzip2Utils
{
	public class TSBInt16Array : TSBDataArray
	{
		public short GetData(int Index)
		{
			short Result = 0;
			
			Result = (short) GetArrayData(Index);
			return Result;
		}
		
		public void  SetData(short Data, int Index)
		{
			SetArrayData(Data, Index);
		}
		
		public TSBInt16Array(int Len) : base(Len)
		{
		}
	}
}
