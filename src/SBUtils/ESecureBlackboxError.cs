using System;

namespace SBUtils
{
	public class ESecureBlackboxError : Exception
	{
		public ESecureBlackboxError(string Message) : base(Message)
		{
		}

		/// <summary>
		/// Code travels in HResult; Fake only selects this overload.
		/// </summary>
		public ESecureBlackboxError(string Message, int Code, int Fake = 0) : base(Message)
		{
			HResult = Code;
		}
	}
}
