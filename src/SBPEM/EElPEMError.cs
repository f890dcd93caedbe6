/*
 * Exception for PEM errors; RaisePEMError throws it carrying the failing result code.
 */
namespace SBPEM
{
	public class EElPEMError : SBUtils.ESecureBlackboxError
	{
		public EElPEMError(string Message) : base(Message)
		{
		}
		
		public EElPEMError(string Message, int Code, int Fake = 0) : base(Message, Code, Fake)
		{
		}
	}
}
