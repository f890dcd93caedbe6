/*
 * Creates the built-in provider on first request and returns that one instance afterwards; the
 * lock stops concurrent first calls from making two.
 */
namespace SBCryptoProvBuiltIn
{
	public class __Global
	{
		private static TElBuiltInCryptoProvider FBuiltInCryptoProv;
		private static readonly object FLock = new object();

		public static SBCryptoProv.TElCustomCryptoProvider BuiltInCryptoProvider()
		{
			lock (FLock)
			{
				if (FBuiltInCryptoProv == null)
					FBuiltInCryptoProv = new TElBuiltInCryptoProvider();
				return FBuiltInCryptoProv;
			}
		}
	}
}
