namespace SBSocket
{
	public class __Global
	{
		// The last socket error, in WinSock numbering (SocketException.SocketErrorCode).
		public static int LastNetError;
	}
}
