/*
 * Padding choices; Decrypt passes the integer value to the provider.
 */
namespace SBSymmetricCrypto
{
	public enum TSBSymmetricCipherPadding
	{
		cpNone = 0,
		cpPKCS5 = 1
	}
}
