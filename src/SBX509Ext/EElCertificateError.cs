/*
 * Exception for certificate errors; both constructors pass their arguments unchanged to the base
 * class.
 */
namespace SBX509Ext
{
	public class EElCertificateError : SBUtils.ESecureBlackboxError
	{
		public EElCertificateError(string Message) : base(Message)
		{
		}

		public EElCertificateError(string Message, int Code, int Fake = 0) : base(Message, Code, Fake)
		{
		}
	}
}
