/*
 * An exception for PKCS#8 errors; both constructors forward their arguments to
 * ESecureBlackboxError.
 */
namespace SBPKCS8
{
	public class EElPKCS8Error : SBUtils.ESecureBlackboxError
	{
		public EElPKCS8Error(string Message) : base(Message)
		{
		}

		public EElPKCS8Error(string Message, int Code, int Fake = 0) : base(Message, Code, Fake)
		{
		}
	}
}
