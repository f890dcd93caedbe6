using System.Runtime.InteropServices;

namespace SBUtils
{
	/// <summary>
	/// A 16-byte digest; A holds bytes 0..3 as a little-endian word, and so on.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct TMessageDigest128
	{
		public uint A;
		public uint B;
		public uint C;
		public uint D;
	}
}
