/*
 * Exposes a base data array as bytes, casting each stored element to byte when it is read.
 */
namespace SBBzip2Utils
{
	public class TSBByteArray : TSBDataArray
	{
		public byte GetData(int Index) { return (byte)GetArrayData(Index); }

		public void SetData(byte Data, int Index) { SetArrayData(Data, Index); }

		public TSBByteArray(int Len) : base(Len) {}
	}
}
