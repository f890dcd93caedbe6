/*
 * Exception for PKCS#7 errors, holding a message and optionally a numeric code.
 */
namespace SBPKCS7
{
	public class EElPKCS7Error : SBUtils.ESecureBlackboxError
	{
		public EElPKCS7Error(string Message) : base(Message)
		{
		}

		public EElPKCS7Error(string Message, int Code, int Fake = 0) : base(Message, Code, Fake)
		{
		}
	}
}
