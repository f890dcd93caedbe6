/*
 * Lays out a CTL context for interop: each native pointer is an IntPtr, and each encoded buffer
 * pointer is followed by its uint byte count.
 */
using System;

namespace SBWinCrypt
{
	/// <summary>
	/// Structure containing a CTL.
	/// </summary>
	public struct CTL_CONTEXT
	{
		public uint dwMsgAndCertEncodingType;
		public IntPtr pbCtlEncoded;
		public uint cbCtlEncoded;
		public IntPtr pCtlInfo;
		public IntPtr hCertStore;
		public IntPtr hCryptMsg;
		public IntPtr pbCtlContent;
		public uint cbCtlContent;
	}
}
