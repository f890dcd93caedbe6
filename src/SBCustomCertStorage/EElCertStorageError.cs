/*
 * Error type whose message, and optional code and Fake value, are passed unchanged to
 * ESecureBlackboxError.
 */
namespace SBCustomCertStorage
{
	public class EElCertStorageError : SBUtils.ESecureBlackboxError
	{
		public EElCertStorageError(string Message) : base(Message)
		{
		}

		public EElCertStorageError(string Message , int Code, int Fake = 0) : base(Message, Code, Fake)
		{
		}
	}
}
