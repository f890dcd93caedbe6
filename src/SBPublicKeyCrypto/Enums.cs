namespace SBPublicKeyCrypto
{
	public enum TSBPublicKeyVerificationResult
	{
		pkvrSuccess,
		pkvrInvalidSignature,
		pkvrFailure
	}

	public enum TSBRSAPublicKeyCryptoType
	{
		rsapktPKCS1,
		rsapktPSS
	}
}
