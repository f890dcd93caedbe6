using System.Runtime.InteropServices;

namespace SBX509
{
	/// <summary>
	/// The 24-byte header of a PVK private key file.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct TPVKHeader
	{
		public uint magic;
		public uint reserved;
		public uint keytype;
		public uint encrypted;
		public uint saltlen;
		public uint keylen;
	}
}
