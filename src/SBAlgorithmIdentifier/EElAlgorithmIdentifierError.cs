/*
 * Exception for algorithm identifier errors; it passes the message, code and extra argument to the
 * shared base error type unchanged.
 */
namespace SBAlgorithmIdentifier
{
	
	
	
	
	
	public class EElAlgorithmIdentifierError : SBUtils.ESecureBlackboxError
	{
		public EElAlgorithmIdentifierError(string Message) : base(Message)
		{
		}
		
		public EElAlgorithmIdentifierError(string Message, int Code, [System.Runtime.InteropServices.DefaultParameterValue(0)] int Fake) : base(Message, Code, Fake)
		{
		}
	}
}
