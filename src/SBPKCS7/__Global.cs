/*
 * Holds the PKCS#7 error code and raises EElPKCS7Error for any non-zero code.
 */
namespace SBPKCS7
{
	public partial class __Global
	{
		public const int SB_PKCS7_ERROR_INVALID_ASN_DATA = 7681;

		public static void RaisePKCS7Error(int ErrorCode)
		{
			if (ErrorCode != 0)
				throw new EElPKCS7Error("PKCS#7 error#" + ErrorCode, ErrorCode);
		}
	}
}
