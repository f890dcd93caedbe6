namespace SBWinCrypt
{
	public struct CTL_INFO
	{
	}
}
