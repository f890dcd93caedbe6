/*
 * Computes SHA-1 with the .NET SHA1 class and reads the 20 result bytes, in memory order, straight
 * into a TMessageDigest160. A null buffer hashes as empty.
 */
using System.Security.Cryptography;
using System.Runtime.InteropServices;

namespace SBSHA
{
	public class __Global
	{
		// Null counts as empty input.
		public static SBUtils.TMessageDigest160 HashSHA1(byte[] Buffer)
		{
			return HashSHA1(Buffer, (uint)((Buffer != null) ? Buffer.Length : 0));
		}

		public static SBUtils.TMessageDigest160 HashSHA1(byte[] Buffer, uint Size)
		{
			byte[] Digest = SHA1.HashData(new System.ReadOnlySpan<byte>(Buffer, 0, (int)Size));
			return MemoryMarshal.Read<SBUtils.TMessageDigest160>(Digest);
		}
	}
}
