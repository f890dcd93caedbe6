namespace SBSymmetricCrypto
{
	public class __Global
	{
		// Provider mode 0 means the algorithm's default mode.
		public static int ConvertSymmetricCryptoMode(TSBSymmetricCryptoMode Mode)
		{
			return (int)Mode;
		}
	}
}
