/*
 * Gathers zlib constants, result codes, memory helpers and the Adler-32 checksum used by the
 * compression code. adler32 keeps two running sums, folds at most NMAX bytes into them before
 * reducing both modulo BASE, and sends 16-byte runs through the Do16 to Do1 chain, which adds the
 * bytes at bufIndex plus offsets 0 to 15. CCheck turns negative result codes into exceptions.
 */
using System;
using System.Text;

namespace SBZCommonUnit
{
	public class __Global
	{
		public static ptr_table_s[] table = new ptr_table_s[11];

		public static readonly byte[] Z_NULL = new byte[0];
		
		public static readonly byte[] ZLIB_VERSION = Encoding.ASCII.GetBytes("1.2.3");

		// for small size which is fixed at compile time
		public const int ENOUGH = 2048;
		// maximum distance code table size (for any possible deflate)
		public const int MAXD = 592;

		public const int LENGTH_CODES = 29;
		// number of Literals
		public const int LITERALS = 256;

		// number of Literal or Length codes, including the END_BLOCK code
		public const int L_CODES = LITERALS + 1 + LENGTH_CODES;

		/// <summary>
		/// With L_CODES at 256 + 1 + 29 = 286, the heap holds 2 * 286 + 1 = 573 entries.
		/// </summary>
		public const int HEAP_SIZE = 2 * L_CODES + 1;

		public const int D_CODES = 30;

		// number of bit length codes
		public const int BL_CODES = 19;
		// All codes must not exceed MAX_BITS bits
		public const int MAX_BITS =  15;

		public const int ZLIB_VERNUM = 4640;

		public const int Z_NO_FLUSH =	0;
		public const int Z_PARTIAL_FLUSH = 1;
		public const int Z_SYNC_FLUSH =	2;
		public const int Z_FULL_FLUSH =	3;
		public const int Z_FINISH =	4;
		public const int Z_BLOCK =	5;

		public const int Z_OK =         0;
		public const int Z_STREAM_END =  1;
		public const int Z_NEED_DICT =   2;
		public const int Z_STREAM_ERROR =  (-2);
		public const int Z_DATA_ERROR =    (-3);
		public const int  Z_MEM_ERROR =    (-4);
		public const int Z_BUF_ERROR =    (-5);
		public const int Z_VERSION_ERROR = (-6);

		public static byte[] zlibAllocMem(byte[] AppData, int Items, int Size)
		{
			// AppData is not used; the block is Items * Size zero-filled bytes.
			return new byte[Items*Size];
		}

		public static void zlibFreeMem(byte[] AppData, byte[] Block)
		{
			SBUtils.__Global.SetLength(ref Block, 0);
		}

		public static int CCheck(int code)
		{
			// Only the negative codes, Z_STREAM_ERROR through Z_VERSION_ERROR, throw; Z_OK,
			// Z_STREAM_END and Z_NEED_DICT are returned unchanged.
			if (code < 0)
                throw new Exception("Compression error " + code.ToString());
			int result = code;
			return result;
		}

		public const int MAX_PTR = 10;

		public const int MAX_WBITS = 15; // 32K LZ77 window

		public const int Z_RLE = 3;
		public const int Z_FIXED = 4;
		public const int Z_DEFLATED = 8;
		public const int PRESET_DICT = 0x20;

//		adler32 start
		internal const int BASE = 65521; /* largest prime smaller than 65536 */
		internal const int NMAX = 5552; /* NMAX is the largest n such that 255n(n+1)/2 + (n+1)(BASE-1) <= 2^32-1 */

		public static uint adler32(uint adler, byte[] buf, uint len) 
		{
			// The low 16 bits of adler carry s1 and the high 16 bits carry s2, so a start value of
			// 1 gives s1 = 1 and s2 = 0.
			uint s1 = (adler & 0xffff);
			uint s2 = ((adler >> 16) & 0xffff);

			// A null or empty buffer returns 1 whatever adler was passed in.
			if (buf == null || buf.Length == 0) return 1;
			int bufIndex = 0;
			while (len > 0) 
			{
				uint k;
				// The chunk is capped at NMAX so that neither uint sum can overflow before the
				// modulo.
				if (len < NMAX) 
					k = len;
				else k = NMAX;
				len -= k;
				// For example, with len 20 there is one Do16 call for bytes 0 to 15, and the do
				// loop adds the other 4 bytes one at a time.
				while (k >= 16) 
				{
					Do16(ref s1, buf, bufIndex, ref s2);
					bufIndex += 16;
					k -= 16;
				}
				if (k != 0) 
				{
					do 
					{
						s1 += buf[bufIndex++];
						s2 += s1;
					} while (--k != 0);
				}
				s1 %= BASE;
				s2 %= BASE;
			}
			// For example, adler 1 over bytes {1, 2} gives s1 = 4 and s2 = 6, so the result is (6
			// << 16) | 4 = 393220.
			return (s2 << 16) | s1;
		}



		private static void Do16(ref uint s1, byte[] buf, int bufIndex, ref uint s2)
		{
			Do8(0, ref s1, buf, bufIndex, ref s2);
			Do8(8, ref s1, buf, bufIndex, ref s2);
		}


		private static void Do8(byte i, ref uint s1, byte[] buf, int bufIndex, ref uint s2)
		{
			Do4(i, ref s1, buf, bufIndex, ref s2);
			Do4((byte)(i + 4), ref s1, buf, bufIndex, ref s2);
		}


		private static void Do4(byte i, ref uint s1, byte[] buf, int bufIndex, ref uint s2)
		{
			Do2(i, ref s1, buf, bufIndex, ref s2);
			Do2((byte)(i + 2), ref s1, buf, bufIndex, ref s2);
		}


		private static void Do2(byte i, ref uint s1, byte[] buf, int bufIndex, ref uint s2)
		{
			Do1(i, ref s1, buf, bufIndex, ref s2);
			Do1((byte)(i + 1), ref s1, buf, bufIndex, ref s2);
		}


		/// <summary>
		/// s1 adds the byte and s2 adds the new s1, so each byte counts in s2 once for every
		/// position that follows it.
		/// </summary>
		private static void Do1(byte i, ref uint s1, byte[] buf, int bufIndex, ref uint s2)
		{
			s1 += buf[bufIndex + i];
			s2 += s1;
		}

		/// <summary>
		/// Copies count bytes from the start of source to the start of dest.
		/// </summary>
		public static void memcpy(byte[] dest, byte[] source, int count)
		{
			SBUtils.__Global.Move(source, 0, dest, 0, count);
		}

	}
}
