namespace SBASN1Tree
{
	/// <summary>
	/// Holds a simple tag's content by reference: ToBuffer returns the array given to Init,
	/// uncopied.
	/// </summary>
	public class TElASN1DataSource
	{
		protected byte[] FValue;
		
		public void  Init(byte[] Value)
		{
			FValue = Value;
		}
		
		public byte[] ToBuffer()
		{
			return FValue;
		}
		
		public int Read(byte[] Buffer, int Offset, int Count, long StartPos)
		{
			int Result = (int) SBUtils.__Global.Min(Count, Size - StartPos);
			if ( Result < 0 )
				Result = 0;
			SBUtils.__Global.Move(FValue, (int) StartPos, Buffer, Offset, Result);
			return Result;
		}
		
		public long Size
		{
			get
			{
				return FValue == null ? 0 : ((System.Array) FValue).Length;
			}
		}
	}
}
