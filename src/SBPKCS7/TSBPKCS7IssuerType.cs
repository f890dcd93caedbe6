/*
 * Lists ways of naming a certificate's issuer; one is defined.
 */
namespace SBPKCS7
{
	public enum TSBPKCS7IssuerType
	{
		itIssuerAndSerialNumber
	}
}
