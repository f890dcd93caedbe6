/*
 * Computes the MD5 digest of Buffer's first Size bytes and returns it as a 16-byte digest
 * structure.
 */
using System.Security.Cryptography;
using System.Runtime.InteropServices;

namespace SBMD
{
	public class __Global
	{
		public static SBUtils.TMessageDigest128 HashMD5(byte[] Buffer, uint Size)
		{
			byte[] Digest = MD5.HashData(new System.ReadOnlySpan<byte>(Buffer, 0, (int)Size));
			return MemoryMarshal.Read<SBUtils.TMessageDigest128>(Digest);
		}
	}
}
