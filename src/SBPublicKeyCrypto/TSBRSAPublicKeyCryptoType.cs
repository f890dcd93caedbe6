/*
 * Selects which RSA signature scheme is used: PKCS#1 v1.5 or PSS.
 */
namespace SBPublicKeyCrypto
{
	public enum TSBRSAPublicKeyCryptoType
	{
		rsapktPKCS1,
		rsapktPSS
	}
}
