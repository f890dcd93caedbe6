using System;
using System.Runtime.InteropServices;

namespace SBWinCrypt
{
	/// <summary>
	/// Declarations of the Windows CryptoAPI (advapi32.dll and crypt32.dll).
	/// </summary>
	public class __Global
	{
		[DllImport("crypt32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
		public static extern IntPtr CertOpenStore([MarshalAs(UnmanagedType.LPStr)] string lpszStoreProvider, uint dwMsgAndCertEncodingType, IntPtr hCryptProv, uint dwFlags, IntPtr pvPara);

		[DllImport("crypt32.dll", CharSet = CharSet.Unicode, EntryPoint = "CertOpenSystemStoreW", SetLastError = true)]
		public static extern IntPtr CertOpenSystemStore(IntPtr hProv, string szSubsystemProtocol);

		[DllImport("advapi32.dll", SetLastError = true)]
		public static extern uint CryptDecrypt(uint hKey, uint hHash, int Final, uint dwFlags, IntPtr pbData, ref uint pdwDataLen);

		[DllImport("advapi32.dll", CharSet = CharSet.Unicode, EntryPoint = "CryptSignHashW", SetLastError = true)]
		public static extern int CryptSignHash(uint hHash, uint dwKeySpec, string sDescription, uint dwFlags, IntPtr pbSignature, ref uint pdwSigLen);
	}
}
