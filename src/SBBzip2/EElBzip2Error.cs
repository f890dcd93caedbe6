/*
 * Exception for bzip2 errors that exposes the three usual System.Exception constructors unchanged.
 */
namespace SBBzip2
{
	public class EElBzip2Error : System.Exception
	{
		public EElBzip2Error() : base()
		{
		}
		
		public EElBzip2Error(string message) : base(message)
		{
		}
		
		public EElBzip2Error(string message, System.Exception innerException) : base(message, innerException)
		{
		}
	}
}
