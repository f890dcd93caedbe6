/*
 * Fixed-length int array with indexed get and set. An out-of-range index throws from the array
 * access.
 */
namespace SBBzip2Utils
{
	public class TSBDataArray
	{
		private int[] FData;

		public TSBDataArray(int Len)
		{
			FData = new int[Len];
		}

		public int GetArrayData(int Index)
		{
			return FData[Index];
		}

		public void SetArrayData(int Data, int Index)
		{
			FData[Index] = Data;
		}
	}
}
