/*
 * Socket-layer error; Code and Fake go straight to the base.
 */
namespace SBSocket
{
	public class EElSocketError : SBUtils.ESecureBlackboxError
	{
		public EElSocketError(string Message, int Code, int Fake = 0) : base(Message, Code, Fake)
		{
		}
	}
}
