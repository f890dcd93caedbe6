/*
 * Holds PKCS#8 error codes and their messages, and RaisePKCS8Error turns a code into an
 * EElPKCS8Error; Unit is an empty subclass that exposes the same static members under another
 * name.
 */
using System.Runtime.InteropServices;

namespace SBPKCS8
{
	[StructLayout(LayoutKind.Auto, CharSet=CharSet.Auto)]
	public class __Global
	{
		/// <summary>
		/// Zero means success, and RaisePKCS8Error returns for it without throwing; the failure
		/// codes run from 8961 to 8968.
		/// </summary>
		public const int SB_PKCS8_ERROR_OK = 0;

		public const int SB_PKCS8_ERROR_INVALID_ASN_DATA = 8961;

		public const int SB_PKCS8_ERROR_INVALID_FORMAT = 8962;

		public const int SB_PKCS8_ERROR_UNSUPPORTED_ALGORITHM = 8963;

		public const int SB_PKCS8_ERROR_INVALID_PASSWORD = 8964;

		public const int SB_PKCS8_ERROR_INVALID_VERSION = 8965;

		public const int SB_PKCS8_ERROR_INVALID_PARAMETER = 8966;

		public const int SB_PKCS8_ERROR_UNKNOWN = 8967;

		public const int SB_PKCS8_ERROR_BUFFER_TOO_SMALL = 8968;

		internal const string sInvalidASNData = "Invalid ASN.1 sequence";

		internal const string sInvalidFormat = "Invalid format";

		internal const string sInvalidVersion = "Invalid version";

		internal const string sUnsupportedAlgorithm = "Unsupported algorithm";

		internal const string sInvalidPassword = "Invalid password";

		internal const string sBufferTooSmall = "Buffer too small";

		internal const string sPKCS8Error = "PKCS8 error";

		internal const string sInvalidParameter = "Invalid internal parameters";

		internal const string sUnknown = "Unknown error";

		/// <summary>
		/// Each listed code throws with its matching message string, and any other nonzero code
		/// throws a generic message with the number appended; for example, 9000 gives "PKCS8
		/// error#9000".
		/// </summary>
		public static void RaisePKCS8Error(int ErrorCode)
		{
			switch (ErrorCode)
			{
			case 8961:
				throw (EElPKCS8Error)(new EElPKCS8Error("Invalid ASN.1 sequence"));
			case 8968:
				throw (EElPKCS8Error)(new EElPKCS8Error("Buffer too small"));
			case 8963:
				throw (EElPKCS8Error)(new EElPKCS8Error("Unsupported algorithm"));
			case 8965:
				throw (EElPKCS8Error)(new EElPKCS8Error("Invalid version"));
			case 8967:
				throw (EElPKCS8Error)(new EElPKCS8Error("Unknown error"));
			case 8964:
				throw (EElPKCS8Error)(new EElPKCS8Error("Invalid password"));
			case 8962:
				throw (EElPKCS8Error)(new EElPKCS8Error("Invalid format"));
			case 8966:
				throw (EElPKCS8Error)(new EElPKCS8Error("Invalid internal parameters"));
			case 0:
				break;
			default:
				throw (EElPKCS8Error)(new EElPKCS8Error("PKCS8 error#" + ErrorCode));
			}
		}
	}
	/// <summary>
	/// Empty subclass whose members all come from __Global.
	/// </summary>
	[StructLayout(LayoutKind.Auto, CharSet=CharSet.Auto)]
	public class Unit : __Global
	{
	}
}
