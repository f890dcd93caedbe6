namespace SBCryptoProvBuiltInSym
{
	// For the *_CBC algorithms the default mode is CBC.
	public enum TSBBuiltInSymmetricCryptoMode
	{
		cmDefault = 0
	}
}
