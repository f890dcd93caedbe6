/*
 * An exception for key material and signature errors; both constructors forward their arguments to
 * ESecureBlackboxError.
 */
namespace SBPublicKeyCrypto
{
	public class EElPublicKeyCryptoError : SBUtils.ESecureBlackboxError
	{
		public EElPublicKeyCryptoError(string Message) : base(Message)
		{
		}

		public EElPublicKeyCryptoError(string Message, int Code, [System.Runtime.InteropServices.DefaultParameterValue(0)] int Fake) : base(Message, Code, Fake)
		{
		}
	}
}
