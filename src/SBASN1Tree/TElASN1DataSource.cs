namespace SBASN1Tree
{
	/// <summary>
	/// Holds its own copy of a simple tag's content, so a caller may reuse the array it gave Init.
	/// </summary>
	public class TElASN1DataSource
	{
		protected byte[] FValue;
		
		public void  Init(byte[] Value)
		{
			FValue = SBUtils.__Global.CloneBuffer(Value);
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
				return FValue == null ? 0 : FValue.Length;
			}
		}
	}
}
