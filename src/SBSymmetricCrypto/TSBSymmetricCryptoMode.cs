/*
 * Cipher modes; the only one converts to provider mode 0.
 */
namespace SBSymmetricCrypto
{
	public enum TSBSymmetricCryptoMode
	{
		cmDefault = 0
	}
}
