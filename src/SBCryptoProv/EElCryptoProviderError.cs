/*
 * Exception for provider failures; both constructors pass their arguments unchanged to the
 * library's base error.
 */
namespace SBCryptoProv
{
	public class EElCryptoProviderError : SBUtils.ESecureBlackboxError
	{
		public EElCryptoProviderError(string Message) : base(Message)
		{
		}

		public EElCryptoProviderError(string Message, int Code, int Fake = 0) : base(Message, Code, Fake)
		{
		}
	}
}
