/*
 * Empty base type for the key stores that providers create and release.
 */
namespace SBCryptoProv
{
	public abstract class TElCustomCryptoKeyStorage
	{
	}
}
