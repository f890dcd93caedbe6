/*
 * Hands out one shared provider manager, built on the first request under a lock so concurrent
 * callers get the same instance.
 */
namespace SBCryptoProvManager
{
	public class __Global
	{
		private static TElCryptoProviderManager FManager;
		private static readonly object FLock = new object();

		public static TElCryptoProviderManager CryptoProviderManager()
		{
			lock (FLock)
			{
				if (FManager == null)
					FManager = new TElCryptoProviderManager();
				return FManager;
			}
		}
	}
}
