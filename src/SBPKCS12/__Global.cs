/*
 * Holds PKCS#12 error codes with their messages, a function that turns a code into an exception,
 * and big-endian conversion between integers and byte buffers. ProcessPBEAlgorithmParams and
 * SavePBEAlgorithmParams read and write PBE parameters as an ASN.1 SEQUENCE of salt and iteration
 * count. They use BufToInt and IntToBuf for the count. CompareLongIntMem compares two buffers as
 * integers that may differ by one leading zero byte. Unit is an empty subclass that exposes the
 * same static members under another name.
 */
using SBASN1Tree;
using System.Runtime.InteropServices;

namespace SBPKCS12
{
	[StructLayout(LayoutKind.Auto, CharSet=CharSet.Auto)]
	public class __Global
	{
		internal static SBUtils.TBufferTypeConst SB_OID_KEY_BAG = (SBUtils.TBufferTypeConst)"";

		internal static SBUtils.TBufferTypeConst SB_OID_PKCS8_SHROUDED_KEY_BAG = (SBUtils.TBufferTypeConst)"";

		internal static SBUtils.TBufferTypeConst SB_OID_CERT_BAG = (SBUtils.TBufferTypeConst)"";

		internal static SBUtils.TBufferTypeConst SB_OID_CRL_BAG = (SBUtils.TBufferTypeConst)"";

		internal static SBUtils.TBufferTypeConst SB_OID_SECRET_BAG = (SBUtils.TBufferTypeConst)"";

		internal static SBUtils.TBufferTypeConst SB_OID_SAFE_CONTENTS_BAG = (SBUtils.TBufferTypeConst)"";

		internal static SBUtils.TBufferTypeConst SB_OID_LOCAL_KEY_ID = (SBUtils.TBufferTypeConst)"";

		internal static SBUtils.TBufferTypeConst SB_OID_CERT_TYPE_X509 = (SBUtils.TBufferTypeConst)"";

		/// <summary>
		/// Error codes run consecutively from 7937 to 7956, and RaisePKCS12Error pairs each one
		/// with one of the message strings below.
		/// </summary>
		public const int SB_PKCS12_ERROR_INVALID_ASN_DATA = 7937;

		public const int SB_PKCS12_ERROR_NO_DATA = 7938;

		public const int SB_PKCS12_ERROR_INVALID_DATA = 7939;

		public const int SB_PKCS12_ERROR_INVALID_VERSION = 7940;

		public const int SB_PKCS12_ERROR_INVALID_CONTENT = 7941;

		public const int SB_PKCS12_ERROR_INVALID_AUTHENTICATED_SAFE_DATA = 7942;

		public const int SB_PKCS12_ERROR_INVALID_MAC_DATA = 7943;

		public const int SB_PKCS12_ERROR_INVALID_SAFE_CONTENTS = 7944;

		public const int SB_PKCS12_ERROR_INVALID_SAFE_BAG = 7945;

		public const int SB_PKCS12_ERROR_INVALID_SHROUDED_KEY_BAG = 7946;

		public const int SB_PKCS12_ERROR_UNKNOWN_PBE_ALGORITHM = 7947;

		public const int SB_PKCS12_ERROR_INTERNAL_ERROR = 7948;

		public const int SB_PKCS12_ERROR_INVALID_PBE_ALGORITHM_PARAMS = 7949;

		public const int SB_PKCS12_ERROR_INVALID_CERT_BAG = 7950;

		public const int SB_PKCS12_ERROR_UNSUPPORTED_CERTIFICATE_TYPE = 7951;

		public const int SB_PKCS12_ERROR_INVALID_PRIVATE_KEY = 7952;

		public const int SB_PKCS12_ERROR_INVALID_MAC = 7953;

		public const int SB_PKCS12_ERROR_NO_CERTIFICATES = 7954;

		public const int SB_PKCS12_ERROR_INVALID_PASSWORD = 7955;

		public const int SB_PKCS12_ERROR_BUFFER_TOO_SMALL = 7956;

		internal const string sInvalidASNData = "Invalid ASN.1 sequence";

		internal const string sNoData = "No data";

		internal const string sInvalidData = "Invalid data";

		internal const string sInvalidVersion = "Invalid version";

		internal const string sInvalidContent = "Invalid content";

		internal const string sInvalidAuthSafeData = "Invalid authenticated safe data";

		internal const string sInvalidMACData = "Invalid MAC data";

		internal const string sInvalidSafeContents = "Invalid safe contents";

		internal const string sInvalidSafeBag = "Invalid safe bag";

		internal const string sShroudedKeyBag = "Shrowded key bag";

		internal const string sInvalidPBEAlgorithm = "invalid PBE algorithm";

		internal const string sInternalError = "Internal error";

		internal const string sInvalidPBEAlgoParams = "Invalid PBE algorithm";

		internal const string sInvalidCertBag = "Invalid certificate bag";

		internal const string sUnsupportedCertType = "Unsupported certificate type";

		internal const string sInvalidPrivateKey = "Invalid private key";

		internal const string sInvalidMAC = "Invalid MAC";

		internal const string sNoCertificates = "No certificates found";

		internal const string sInvalidPassword = "Invalid password";

		internal const string sBufferTooSmall = "Buffer too small";

		internal const string sPKCS12Error = "PKCS#12 error";

		internal const int SB_PKCS12_KEYDERIVATION_ID_KEY = 1;

		internal const int SB_PKCS12_KEYDERIVATION_ID_IV = 2;

		internal const int SB_PKCS12_KEYDERIVATION_ID_MAC = 3;

		/// <summary>
		/// Reads Buffer as a big-endian unsigned integer; null, empty or longer-than-four-byte
		/// input gives 0.
		/// </summary>
		public static int BufToInt(byte[] Buffer)
		{
			int Length;
			if (Buffer != null)
			{
				Length = Buffer.Length;
			}
			else
			{
				Length = 0;
			}
			int Result = 0;
			if (Length > 4)
			{
				return Result;
			}
			int Factor = 1;
			int Stop = 0;
			// Walks from the last byte to the first and weights each by the next power of 256: for
			// {0x08, 0x00} it adds 0*1 and then 8*256, giving 2048.
			int i = Length - 1;
			if (i >= Stop)
			{
				// Stop drops to -1 so the loop ends right after index 0 has been added.
				Stop--;
				do
				{
					Result += Buffer[i] * Factor;
					Factor <<= 8;
					i--;
				}
				while (i != Stop);
			}
			return Result;
		}

		/// <summary>
		/// Encodes Number big-endian in the fewest bytes and prefixes a zero byte when the leading
		/// byte has its top bit set, so the bytes read as a non-negative ASN.1 INTEGER; 0 gives the
		/// single byte 0.
		/// </summary>
		public static byte[] IntToBuf(int Number)
		{
			byte[] Bytes;
			byte[] Result = null;
			int Start;
			if (Number != 0)
			{
				Start = 5;
				// Five slots leave room for four value bytes plus one prefix byte.
				Bytes = new byte[Start];
				while (Number > 0)
				{
					Start--;
					Bytes[Start] = (byte)(Number & 0xFF);
					Number >>= 8;
				}
				// For 200 (0xC8) the loop yields {0xC8}, whose top bit is set, so a zero is
				// prefixed to give {0x00, 0xC8}; 2048 gives {0x08, 0x00} with no prefix.
				if (Bytes[Start] >= 128u)
				{
					Start--;
					Bytes[Start] = 0;
				}
				SBUtils.__Global.SetLength(ref Result, Bytes.Length - Start);
				SBUtils.__Global.Move(Bytes, Start, Result, 0, Result.Length);
			}
			else
			{
				Result = SBUtils.__Global.GetByteArrayFromByte(0);
			}
			return Result;
		}

		/// <summary>
		/// Code 0 returns without throwing, each listed code throws with its message, and any other
		/// code throws a generic message ending in the number, e.g. "PKCS#12 error#42".
		/// </summary>
		public static void RaisePKCS12Error(int ErrorCode)
		{
			switch (ErrorCode)
			{
			case 7937:
				throw (EElPKCS12Error)(new EElPKCS12Error("Invalid ASN.1 sequence"));
			case 7950:
				throw (EElPKCS12Error)(new EElPKCS12Error("Invalid certificate bag"));
			case 7946:
				throw (EElPKCS12Error)(new EElPKCS12Error("Shrowded key bag"));
			case 7956:
				throw (EElPKCS12Error)(new EElPKCS12Error("Buffer too small"));
			case 7948:
				throw (EElPKCS12Error)(new EElPKCS12Error("Internal error"));
			case 7939:
				throw (EElPKCS12Error)(new EElPKCS12Error("Invalid data"));
			case 7954:
				throw (EElPKCS12Error)(new EElPKCS12Error("No certificates found"));
			case 7938:
				throw (EElPKCS12Error)(new EElPKCS12Error("No data"));
			case 7953:
				throw (EElPKCS12Error)(new EElPKCS12Error("Invalid MAC"));
			case 7943:
				throw (EElPKCS12Error)(new EElPKCS12Error("Invalid MAC data"));
			case 7955:
				throw (EElPKCS12Error)(new EElPKCS12Error("Invalid password"));
			case 7941:
				throw (EElPKCS12Error)(new EElPKCS12Error("Invalid content"));
			case 7949:
				throw (EElPKCS12Error)(new EElPKCS12Error("Invalid PBE algorithm"));
			case 7942:
				throw (EElPKCS12Error)(new EElPKCS12Error("Invalid authenticated safe data"));
			case 7945:
				throw (EElPKCS12Error)(new EElPKCS12Error("Invalid safe bag"));
			case 7944:
				throw (EElPKCS12Error)(new EElPKCS12Error("Invalid safe contents"));
			case 7952:
				throw (EElPKCS12Error)(new EElPKCS12Error("Invalid private key"));
			case 7940:
				throw (EElPKCS12Error)(new EElPKCS12Error("Invalid version"));
			case 7947:
				throw (EElPKCS12Error)(new EElPKCS12Error("invalid PBE algorithm"));
			case 7951:
				throw (EElPKCS12Error)(new EElPKCS12Error("Unsupported certificate type"));
			case 0:
				break;
			default:
				throw (EElPKCS12Error)(new EElPKCS12Error("PKCS#12 error#" + ErrorCode));
			}
		}

		/// <summary>
		/// The buffer is accepted only when the parsed tree holds exactly one constructed SEQUENCE
		/// of two primitive fields: an OCTET STRING (tag 4) and an INTEGER (tag 2). On success Salt
		/// takes the string's content and Iterations takes the integer as read by BufToInt. Any
		/// other shape returns false and leaves both outputs unchanged.
		/// </summary>
		internal static bool ProcessPBEAlgorithmParams(byte[] Buffer, ref byte[] Salt, ref int Iterations)
		{
			bool result = false;
			TElASN1ConstrainedTag Tag = new TElASN1ConstrainedTag();
			try
			{
				if (Tag.LoadFromBuffer(Buffer) && Tag.Count == 1 && Tag.GetField(0).IsConstrained && Tag.GetField(0).TagId == 48)
				{
					TElASN1ConstrainedTag sequence = Tag.GetField(0) as TElASN1ConstrainedTag;
					if (sequence.Count == 2 && !sequence.GetField(0).IsConstrained && sequence.GetField(0).TagId == 4 && !sequence.GetField(1).IsConstrained && sequence.GetField(1).TagId == 2)
					{
						Salt = (sequence.GetField(0) as TElASN1SimpleTag).Content;
						byte[] buffer = (sequence.GetField(1) as TElASN1SimpleTag).Content;
						Iterations = BufToInt(buffer);
						result = true;
					}
				}
			}
			finally
			{
				// The parse tree is freed whether parsing succeeds or fails.
				object obj = Tag;
				SBUtils.__Global.FreeAndNil(ref obj);
				Tag = (obj as TElASN1ConstrainedTag);
			}
			return result;
		}

		/// <summary>
		/// Turns Tag into a SEQUENCE and appends the salt as an OCTET STRING and the count as an
		/// INTEGER from IntToBuf, the shape ProcessPBEAlgorithmParams accepts; it returns true in
		/// every case.
		/// </summary>
		internal static bool SavePBEAlgorithmParams(byte[] Salt, int Iterations, TElASN1ConstrainedTag Tag)
		{
			Tag.TagId = 48;
			TElASN1SimpleTag Field = Tag.GetField(Tag.AddField(false)) as TElASN1SimpleTag;
			Field.TagId = 4;
			Field.Content = SBUtils.__Global.CloneBuffer(Salt);
			Field = (Tag.GetField(Tag.AddField(false)) as TElASN1SimpleTag);
			Field.TagId = 2;
			Field.Content = IntToBuf(Iterations);
			return true;
		}

		/// <summary>
		/// Treats one leading zero byte as insignificant, so {0x01, 0x02} matches {0x00, 0x01,
		/// 0x02}; a null buffer counts as length 0.
		/// </summary>
		internal static bool CompareLongIntMem(byte[] Buffer1, byte[] Buffer2)
		{
			bool result = false;
			int Length1;
			if (Buffer1 != null)
			{
				Length1 = Buffer1.Length;
			}
			else
			{
				Length1 = 0;
			}
			int Length2;
			if (Buffer2 != null)
			{
				Length2 = Buffer2.Length;
			}
			else
			{
				Length2 = 0;
			}
			// Lengths that differ by more than one cannot match.
			if (Length1 != Length2 && Length1 + 1 != Length2 && Length1 - 1 != Length2)
			{
				return result;
			}
			if (Length1 == Length2)
			{
				result = SBUtils.__Global.CompareMem(Buffer1, 0, Buffer2, 0);
			}
			else if (Length1 + 1 == Length2)
			{
				// The longer buffer must start with zero, and its remaining bytes from offset 1
				// are compared against the shorter buffer from offset 0.
				result = (Buffer2[0] == 0 && SBUtils.__Global.CompareMem(Buffer1, 0, Buffer2, 1));
			}
			else if (Length1 - 1 == Length2)
			{
				result = (Buffer1[0] == 0 && SBUtils.__Global.CompareMem(Buffer1, 1, Buffer2, 0));
			}
			return result;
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
