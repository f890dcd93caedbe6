/*
 * Exception type for CMS errors, optionally carrying a numeric code to the base error.
 */
namespace SBCMS
{
	public class EElCMSError : SBUtils.ESecureBlackboxError
	{
		public EElCMSError(string Message) : base(Message)
		{
		}

		public EElCMSError(string Message, int Code, int Fake = 0) : base(Message, Code, Fake)
		{
		}
	}
}
