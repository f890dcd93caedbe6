/*
 * Lists PKCS#7 content types; only signed data is defined.
 */
namespace SBPKCS7
{
	public enum TSBPKCS7ContentType
	{
		ctSignedData
	}
}
