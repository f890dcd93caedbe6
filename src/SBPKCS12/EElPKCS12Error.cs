/*
 * Exception for PKCS#12 errors, holding a message and optionally a numeric code.
 */
namespace SBPKCS12
{
	public class EElPKCS12Error : SBUtils.ESecureBlackboxError
	{
		public EElPKCS12Error(string Message) : base(Message)
		{
		}

		public EElPKCS12Error(string Message, int Code, int Fake = 0) : base(Message, Code, Fake)
		{
		}
	}
}
