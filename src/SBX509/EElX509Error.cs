/*
 * X.509 error; the coded constructor passes Code straight to the base.
 */
namespace SBX509
{
	public class EElX509Error : SBUtils.ESecureBlackboxError
	{
		public EElX509Error(string Message) : base(Message)
		{
		}

		public EElX509Error(string Message, int Code, int Fake = 0) : base(Message, Code, Fake)
		{
		}
	}
}
