/*
 * Exception for certificate request errors, holding a message and optionally a numeric code.
 */
namespace SBPKCS10
{
	public class EElCertificateRequestError : SBUtils.ESecureBlackboxError
	{
		public EElCertificateRequestError(string Message) : base(Message)
		{
		}

		public EElCertificateRequestError(string Message, int Code, int Fake = 0) : base(Message, Code, Fake)
		{
		}
	}
}
