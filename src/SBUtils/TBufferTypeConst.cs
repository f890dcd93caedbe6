namespace SBUtils
{
	/// <summary>
	/// A constant byte string, written in the code as a string of one-byte characters.
	/// </summary>
	public struct TBufferTypeConst
	{
		private byte[] FData;

		public byte[] Data
		{
			get { return FData ?? __Global.EmptyBuffer; }
		}

		public static explicit operator TBufferTypeConst(string S)
		{
			TBufferTypeConst Result;
			Result.FData = __Global.BytesOfString(S);
			return Result;
		}

		public static explicit operator TBufferTypeConst(byte[] B)
		{
			TBufferTypeConst Result;
			Result.FData = __Global.CloneBuffer(B);
			return Result;
		}

		public static TBufferTypeConst operator +(TBufferTypeConst A, byte[] B)
		{
			TBufferTypeConst Result;
			Result.FData = new byte[A.Data.Length + (B != null ? B.Length : 0)];
			__Global.Move(A.Data, 0, Result.FData, 0, A.Data.Length);
			__Global.Move(B, 0, Result.FData, A.Data.Length, Result.FData.Length - A.Data.Length);
			return Result;
		}

		// Callers keep what they get in mutable fields, so they get a copy.
		public static implicit operator byte[](TBufferTypeConst C)
		{
			return __Global.CloneBuffer(C.Data);
		}
	}
}
