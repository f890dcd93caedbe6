/*
 * Shared library helpers: certificate algorithm codes and attribute OIDs, byte-array copying and
 * searching, string and byte conversion, Base64, OID and ASN.1 time text, stream copying, random
 * bytes and tick arithmetic. Several byte helpers treat null as an empty array instead of
 * throwing. The Base64 helpers use a size probe: when the output buffer is too small they write
 * nothing and report the length needed, so a caller can size a buffer and then call again.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace SBUtils
{
	public partial class __Global
	{
		/// <summary>
		/// Certificate algorithm codes; NormalizeAlgorithmConstant maps some of them to provider
		/// codes.
		/// </summary>
		public const int SB_CERT_ALGORITHM_ID_RSAPSS = 11;
		public const int SB_CERT_ALGORITHM_RSASIGNATURE_RIPEMD160 = 13;
		public const int SB_CERT_MGF1 = 14;
		public const int SB_CERT_ALGORITHM_SHA1_ECDSA = 15;
		public const int SB_CERT_ALGORITHM_RECOMMENDED_ECDSA = 16;
		public const int SB_CERT_ALGORITHM_SHA224_ECDSA = 17;
		public const int SB_CERT_ALGORITHM_SHA256_ECDSA = 18;
		public const int SB_CERT_ALGORITHM_EC = 21;

		/// <summary>
		/// Attribute OIDs as raw encoded bytes, one byte per character of the escaped string
		/// through BytesOfString. OIDToStr turns bytes like these into dotted text.
		/// </summary>
		public static readonly TBufferTypeConst SB_CERT_OID_COMMON_NAME = (TBufferTypeConst)"\u0055\u0004\u0003";
		public static readonly TBufferTypeConst SB_CERT_OID_COUNTRY = (TBufferTypeConst)"\u0055\u0004\u0006";
		public static readonly TBufferTypeConst SB_CERT_OID_LOCALITY = (TBufferTypeConst)"\u0055\u0004\u0007";
		public static readonly TBufferTypeConst SB_CERT_OID_STATE_OR_PROVINCE = (TBufferTypeConst)"\u0055\u0004\u0008";
		public static readonly TBufferTypeConst SB_CERT_OID_ORGANIZATION = (TBufferTypeConst)"\u0055\u0004\u000A";
		public static readonly TBufferTypeConst SB_CERT_OID_ORGANIZATION_UNIT = (TBufferTypeConst)"\u0055\u0004\u000B";
		public static readonly TBufferTypeConst SB_CERT_OID_EMAIL = (TBufferTypeConst)"\u002A\u0086\u0048\u0086\u00F7\u000D\u0001\u0009\u0001";

		/// <summary>
		/// Shared empty arrays; because their length is zero, no caller can change their contents.
		/// </summary>
		public static readonly byte[] EmptyBuffer = new byte[0];
		public static readonly byte[] EmptyArray = new byte[0];

		private static string FLicenseKey = "";
		/// <summary>
		/// Registered objects stay referenced here, since this code never removes them. The add
		/// takes a lock so that concurrent registrations do not corrupt the list.
		/// </summary>
		private static readonly List<object> FGlobalObjects = new List<object>();

		public static void SetLicenseKey(string Key)
		{
			FLicenseKey = Key;
		}

		public static void CheckLicenseKey()
		{
			// There is no way to verify a key, so no call gets past this point.
			throw new ESecureBlackboxError("License key is not set or is invalid", 1);
		}

		public static void RegisterGlobalObject(object Obj)
		{
			lock (FGlobalObjects)
				FGlobalObjects.Add(Obj);
		}

		/// <summary>
		/// Uses Array.Resize, so a null array becomes a new one, growing pads the end with zeros
		/// and shrinking drops the tail.
		/// </summary>
		public static void SetLength<T>(ref T[] A, int NewLength)
		{
			Array.Resize(ref A, NewLength);
		}

		/// <summary>
		/// A Count of zero or less does nothing, so null or empty buffers can be passed without
		/// checks.
		/// </summary>
		public static void Move(Array Src, int SrcIndex, Array Dst, int DstIndex, int Count)
		{
			if (Count > 0)
				Array.Copy(Src, SrcIndex, Dst, DstIndex, Count);
		}

		/// <summary>
		/// Never returns null: a null input gives a new empty array.
		/// </summary>
		public static byte[] CloneBuffer(byte[] B)
		{
			return CloneBuffer(B, 0, B != null ? B.Length : 0);
		}

		/// <summary>
		/// A Count of zero or less gives a fresh empty array. Otherwise Start+Count must lie inside
		/// B, or Array.Copy throws.
		/// </summary>
		public static byte[] CloneBuffer(byte[] B, int Start, int Count)
		{
			if (B == null || Count <= 0)
				return new byte[0];
			byte[] Result = new byte[Count];
			Array.Copy(B, Start, Result, 0, Count);
			return Result;
		}

		public static byte[] CloneArray(byte[] A)
		{
			return CloneBuffer(A);
		}

		/// <summary>
		/// Compares byte for byte. A null array converts to an empty span, so null equals an empty
		/// array and two nulls are equal.
		/// </summary>
		public static bool CompareContent(byte[] A, byte[] B)
		{
			return ((ReadOnlySpan<byte>)A).SequenceEqual(B);
		}

		/// <summary>
		/// The argument order is count, value, offset, unlike Array.Fill's value, offset, count.
		/// </summary>
		public static void FillChar(byte[] Buf, int Count, byte Value, int Offset)
		{
			Array.Fill(Buf, Value, Offset, Count);
		}

		public static void ZeroMemory(byte[] Buf, int Offset, int Count)
		{
			Array.Clear(Buf, Offset, Count);
		}

		/// <summary>
		/// Returns an index into the whole of P, not into the slice. For example, if StartPos is 4
		/// and the match is at slice index 2, the result is 6. A null P or a StartPos at or past
		/// the end gives -1.
		/// </summary>
		public static int SBPos(byte[] SubP, byte[] P, int StartPos)
		{
			if (P == null || StartPos >= P.Length)
				return -1;
			int Index = ((ReadOnlySpan<byte>)P).Slice(StartPos).IndexOf(SubP);
			return Index < 0 ? -1 : Index + StartPos;
		}

		public static int Min(int A, int B)
		{
			return Math.Min(A, B);
		}

		public static long Min(long A, long B)
		{
			return Math.Min(A, B);
		}

		public static int Max(int A, int B)
		{
			return Math.Max(A, B);
		}

		public static byte[] GetByteArrayFromByte(byte B)
		{
			return new byte[] { B };
		}

		/// <summary>
		/// Low byte first: 0x1234 gives 0x34, 0x12.
		/// </summary>
		public static byte[] GetByteArrayFromWord(ushort W)
		{
			return new byte[] { (byte)W, (byte)(W >> 8) };
		}

		/// <summary>
		/// Grows Buf when it cannot hold four bytes at Index, then writes little-endian. For
		/// example, Index 6 on an 8-byte buffer resizes it to 10.
		/// </summary>
		public static void PlaceIntToByteArray(ref byte[] Buf, int Index, uint Value)
		{
			if ((Buf != null ? Buf.Length : 0) < Index + 4)
				SetLength(ref Buf, Index + 4);
			System.Buffers.Binary.BinaryPrimitives.WriteUInt32LittleEndian(Buf.AsSpan(Index), Value);
		}

		/// <summary>
		/// Pinning keeps the array's address fixed while StructureToPtr writes the marshalled
		/// fields into it. The handle is freed even if the write throws.
		/// </summary>
		public static byte[] StructureToByteArray<T>(T S) where T : struct
		{
			byte[] Result = new byte[Marshal.SizeOf<T>()];
			GCHandle Handle = GCHandle.Alloc(Result, GCHandleType.Pinned);
			try
			{
				Marshal.StructureToPtr(S, Handle.AddrOfPinnedObject(), false);
			}
			finally
			{
				Handle.Free();
			}
			return Result;
		}

		/// <summary>
		/// Gives 20 bytes, fields A to E in order, each word in the machine's byte order.
		/// </summary>
		public static byte[] DigestToBinary160(TMessageDigest160 Digest)
		{
			return StructureToByteArray(Digest);
		}

		public static IntPtr UnsafeAddrOfPinnedArrayElement(GCHandle Handle)
		{
			return Handle.AddrOfPinnedObject();
		}

		/// <summary>
		/// The address is valid only while the pinned handle stays allocated.
		/// </summary>
		public static IntPtr UnsafeAddrOfPinnedByteArrayElement(GCHandle Handle, int Index)
		{
			return Handle.AddrOfPinnedObject() + Index;
		}

		/// <summary>
		/// The returned memory is unmanaged and must be freed with Marshal.FreeCoTaskMem.
		/// </summary>
		public static IntPtr StringToCoTaskMemUni(string S)
		{
			return Marshal.StringToCoTaskMemUni(S);
		}

		/// <summary>
		/// Keeps only the low 8 bits of each character, so anything above 0xFF loses its high byte.
		/// For characters 0 to 255 it is the reverse of StringOfBytes.
		/// </summary>
		public static byte[] BytesOfString(string S)
		{
			if (S == null)
				return new byte[0];
			byte[] Result = new byte[S.Length];
			for (int i = 0; i < S.Length; i++)
				Result[i] = (byte)S[i];
			return Result;
		}

		public static string StringOfBytes(byte[] B)
		{
			if (B == null)
				return "";
			StringBuilder Result = new StringBuilder(B.Length);
			foreach (byte b in B)
				Result.Append((char)b);
			return Result.ToString();
		}

		public static byte[] StrToUTF8(string S)
		{
			return Encoding.UTF8.GetBytes(S ?? "");
		}

		public static string UTF8ToStr(byte[] B)
		{
			return B == null ? "" : Encoding.UTF8.GetString(B);
		}

		/// <summary>
		/// Ordinal comparison in which null sorts as the empty string.
		/// </summary>
		public static int CompareStr(string S1, string S2)
		{
			return string.CompareOrdinal(S1 ?? "", S2 ?? "");
		}

		/// <summary>
		/// A null OutBuf, or an OutSize or array shorter than the encoding, returns false with
		/// OutSize set to the length needed. For example, 4 input bytes need 8. Wrapping inserts a
		/// line break every 76 characters.
		/// </summary>
		public static bool Base64Encode(byte[] InBuf, ref byte[] OutBuf, ref int OutSize, bool WrapLines)
		{
			byte[] Encoded = Encoding.ASCII.GetBytes(Convert.ToBase64String(InBuf ?? EmptyBuffer,
				WrapLines ? Base64FormattingOptions.InsertLineBreaks : Base64FormattingOptions.None));
			if (OutBuf == null || OutSize < Encoded.Length || OutBuf.Length < Encoded.Length)
			{
				OutSize = Encoded.Length;
				return false;
			}
			Move(Encoded, 0, OutBuf, 0, Encoded.Length);
			OutSize = Encoded.Length;
			return true;
		}

		/// <summary>
		/// Decodes Base64 text, skipping white space. Gives 0 on success, 1 when Out is too short
		/// (OutSize is set to the length needed) and 2 on malformed input.
		/// </summary>
		public static int Base64Decode(byte[] InBuf, ref byte[] OutBuf, ref int OutSize)
		{
			// Each byte becomes one character; white space and zero bytes are dropped before
			// decoding.
			StringBuilder Text = new StringBuilder();
			if (InBuf != null)
				foreach (byte b in InBuf)
					if (!char.IsWhiteSpace((char)b) && b != 0)
						Text.Append((char)b);
			return Base64DecodeText(Text.ToString(), ref OutBuf, ref OutSize);
		}

		public static int Base64UnicodeDecode(byte[] InBuf, ref byte[] OutBuf, ref int OutSize)
		{
			// Reads UTF-16LE pairs, so bytes 0x41, 0x00 form 'A'. A trailing odd byte is ignored.
			StringBuilder Text = new StringBuilder();
			for (int i = 0; InBuf != null && i + 1 < InBuf.Length; i += 2)
			{
				char c = (char)(InBuf[i] | (InBuf[i + 1] << 8));
				if (!char.IsWhiteSpace(c) && c != 0)
					Text.Append(c);
			}
			return Base64DecodeText(Text.ToString(), ref OutBuf, ref OutSize);
		}

		private static int Base64DecodeText(string Text, ref byte[] OutBuf, ref int OutSize)
		{
			byte[] Decoded;
			try
			{
				// Malformed text, including a stripped length that is not a multiple of four,
				// returns 2 and leaves the outputs untouched.
				Decoded = Convert.FromBase64String(Text);
			}
			catch (FormatException)
			{
				return 2;
			}
			// Checks the array's length, not the incoming OutSize, so OutSize serves only as
			// output here.
			if ((OutBuf != null ? OutBuf.Length : 0) < Decoded.Length)
			{
				OutSize = Decoded.Length;
				return 1;
			}
			Move(Decoded, 0, OutBuf, 0, Decoded.Length);
			OutSize = Decoded.Length;
			return 0;
		}

		/// <summary>
		/// Decodes base-128 numbers in which a set high bit means more bytes follow. The first
		/// number holds two arcs: below 80 it splits as Value/40 and Value%40, otherwise the first
		/// arc is 2. For example, 0x51 0x81 0x00 gives 81 → '2.1', then 128 → '2.1.128'. An
		/// unfinished last number is dropped.
		/// </summary>
		public static string OIDToStr(byte[] OID)
		{
			StringBuilder Result = new StringBuilder();
			System.Numerics.BigInteger Value = 0;
			bool First = true;
			for (int i = 0; OID != null && i < OID.Length; i++)
			{
				Value = (Value << 7) | (OID[i] & 0x7F);
				if ((OID[i] & 0x80) != 0)
					continue;
				if (First)
				{
					int Arc = Value < 80 ? (int)Value / 40 : 2;
					Result.Append(Arc).Append('.').Append(Value - Arc * 40);
					First = false;
				}
				else
					Result.Append('.').Append(Value);
				Value = 0;
			}
			return Result.ToString();
		}

		/// <summary>
		/// Reads YYMMDDHHMM[SS] followed by Z or an offset; years below 50 are 20YY.
		/// </summary>
		public static DateTime UTCTimeToDateTime(string UTCTime, bool Local)
		{
			// Adds the century from the two-digit year: '49' becomes 2049 and '50' becomes 1950.
			int Year = int.Parse(UTCTime.Substring(0, 2), CultureInfo.InvariantCulture);
			return ASN1TimeToDateTime((Year < 50 ? "20" : "19") + UTCTime);
		}

		public static DateTime GeneralizedTimeToDateTime(string GenTime)
		{
			return ASN1TimeToDateTime(GenTime);
		}

		/// <summary>
		/// Cuts the text at the first Z, + or -, and splits off any fraction after '.' or ','. A
		/// numeric offset needs four digits after the sign or it is ignored. The result is moved to
		/// UTC by subtracting a + offset or adding a - offset, so 12:00:00+0130 gives 10:30:00.
		/// </summary>
		private static DateTime ASN1TimeToDateTime(string S)
		{
			int End = S.IndexOfAny(new char[] { 'Z', '+', '-' });
			string Main = End < 0 ? S : S.Substring(0, End);
			string Fraction = "";
			int Dot = Main.IndexOfAny(new char[] { '.', ',' });
			if (Dot >= 0)
			{
				Fraction = Main.Substring(Dot + 1);
				Main = Main.Substring(0, Dot);
			}
			// PadRight turns a string that ends at the minutes into one ending in '00', so missing
			// seconds count as zero.
			DateTime Result = DateTime.ParseExact(Main.PadRight(14, '0'), "yyyyMMddHHmmss", CultureInfo.InvariantCulture);
			if (Fraction.Length > 0)
				Result = Result.AddTicks((long)(double.Parse("0." + Fraction, CultureInfo.InvariantCulture) * TimeSpan.TicksPerSecond));
			if (End >= 0 && S[End] != 'Z' && S.Length >= End + 5)
			{
				TimeSpan Offset = new TimeSpan(int.Parse(S.Substring(End + 1, 2)), int.Parse(S.Substring(End + 3, 2)), 0);
				Result = S[End] == '+' ? Result - Offset : Result + Offset;
			}
			return Result;
		}

		public static string DateTimeToUTCTime(DateTime Value, bool Local)
		{
			// Formats the fields of Value as they are and appends Z; no zone conversion is done
			// here.
			return Value.ToString("yyMMddHHmmss", CultureInfo.InvariantCulture) + "Z";
		}

		/// <summary>
		/// Copies up to Count bytes in 64 KB chunks and stops early if Source runs out. A Count of
		/// zero or less copies nothing.
		/// </summary>
		public static void CopyStream(Stream Source, Stream Dest, long Count)
		{
			byte[] Buffer = new byte[65536];
			while (Count > 0)
			{
				int Read = Source.Read(Buffer, 0, (int)Math.Min(Buffer.Length, Count));
				if (Read <= 0)
					break;
				Dest.Write(Buffer, 0, Read);
				Count -= Read;
			}
		}

		/// <summary>
		/// Grows Buf when it is shorter than Count, then fills only its first Count bytes with
		/// cryptographic random data. Bytes past Count stay as they were.
		/// </summary>
		public static void SBRndGenerate(ref byte[] Buf, int Count)
		{
			if ((Buf != null ? Buf.Length : 0) < Count)
				SetLength(ref Buf, Count);
			RandomNumberGenerator.Fill(Buf.AsSpan(0, Count));
		}

		public static int GetTickCount()
		{
			// Milliseconds since system start as a signed int that wraps; cast to uint, the values
			// suit TickDiff.
			return Environment.TickCount;
		}

		public static uint TickDiff(uint Previous, uint Current)
		{
			// Unsigned wrap-around keeps the difference right across a counter overflow: Previous
			// 0xFFFFFFF0 and Current 0x10 give 0x20.
			return unchecked(Current - Previous);
		}

		/// <summary>
		/// Turns a certificate public-key code into the crypto-provider code of its family; RSA-PSS
		/// and RSA-OAEP keys are RSA keys to a provider.
		/// </summary>
		public static int NormalizeAlgorithmConstant(int Value)
		{
			// Codes 0, 11 and 12 share one provider code, while 4 and 6 each have their own. Any
			// other value is returned unchanged, so 21 stays 21.
			switch (Value)
			{
				case 0:
				case SB_CERT_ALGORITHM_ID_RSAPSS:
				case 12:
					return 29697;
				case 4:
					return 29698;
				case 6:
					return 29703;
				default:
					return Value;
			}
		}
	}
}
