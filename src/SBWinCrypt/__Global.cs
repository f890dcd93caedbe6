/*
 * P/Invoke declarations for Windows CryptoAPI store, provider-context, key and hash calls, plus
 * some of its numeric constants. Every import sets SetLastError, so after a failing call
 * Marshal.GetLastWin32Error returns the Windows error code. The int-returning functions follow the
 * Windows BOOL rule, where nonzero means success.
 */
using System;
using System.Runtime.InteropServices;

namespace SBWinCrypt
{
	/// <summary>
	/// Declarations of the Windows CryptoAPI (advapi32.dll and crypt32.dll).
	/// </summary>
	public class __Global
	{
		/// <summary>
		/// MarshalAs overrides CharSet.Unicode for the provider argument, so only that string is
		/// passed as ANSI.
		/// </summary>
		[DllImport("crypt32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
		public static extern IntPtr CertOpenStore([MarshalAs(UnmanagedType.LPStr)] string lpszStoreProvider, uint dwMsgAndCertEncodingType, IntPtr hCryptProv, uint dwFlags, IntPtr pvPara);

		/// <summary>
		/// Binds the wide-character entry point, so the store name is passed as UTF-16.
		/// </summary>
		[DllImport("crypt32.dll", CharSet = CharSet.Unicode, EntryPoint = "CertOpenSystemStoreW", SetLastError = true)]
		public static extern IntPtr CertOpenSystemStore(IntPtr hProv, string szSubsystemProtocol);

		/// <summary>
		/// pdwDataLen is in/out: the length of the ciphertext at pbData on entry and the decrypted
		/// length on return. A nonzero Final marks the last block.
		/// </summary>
		[DllImport("advapi32.dll", SetLastError = true)]
		public static extern uint CryptDecrypt(uint hKey, uint hHash, int Final, uint dwFlags, IntPtr pbData, ref uint pdwDataLen);

		/// <summary>
		/// A first call with IntPtr.Zero for pbSignature only reports the signature length needed
		/// in pdwSigLen.
		/// </summary>
		[DllImport("advapi32.dll", CharSet = CharSet.Unicode, EntryPoint = "CryptSignHashW", SetLastError = true)]
		public static extern int CryptSignHash(uint hHash, uint dwKeySpec, string sDescription, uint dwFlags, IntPtr pbSignature, ref uint pdwSigLen);

		/// <summary>
		/// Provider types, context flags, the blob type, key specs and a hash parameter ID, all
		/// with the values the Windows headers define.
		/// </summary>
		public const uint PROV_RSA_FULL = 1;
		public const uint PROV_RSA_AES = 24;
		public const uint CRYPT_VERIFYCONTEXT = 0xF0000000;
		public const uint CRYPT_EXPORTABLE = 1;
		public const uint PRIVATEKEYBLOB = 7;
		public const uint AT_KEYEXCHANGE = 1;
		public const uint AT_SIGNATURE = 2;
		public const uint HP_HASHVAL = 2;

		/// <summary>
		/// CRYPT_VERIFYCONTEXT in dwFlags opens a context without a key container, which suits
		/// public-key or hash-only work.
		/// </summary>
		[DllImport("advapi32.dll", CharSet = CharSet.Unicode, EntryPoint = "CryptAcquireContextW", SetLastError = true)]
		public static extern int CryptAcquireContext(out uint phProv, string szContainer, string szProvider, uint dwProvType, uint dwFlags);

		[DllImport("advapi32.dll", SetLastError = true)]
		public static extern int CryptReleaseContext(uint hProv, uint dwFlags);

		[DllImport("advapi32.dll", SetLastError = true)]
		public static extern int CryptImportKey(uint hProv, byte[] pbData, uint dwDataLen, uint hPubKey, uint dwFlags, out uint phKey);

		/// <summary>
		/// As with signing, a null pbData asks only for the blob length in pdwDataLen.
		/// </summary>
		[DllImport("advapi32.dll", SetLastError = true)]
		public static extern int CryptExportKey(uint hKey, uint hExpKey, uint dwBlobType, uint dwFlags, byte[] pbData, ref uint pdwDataLen);

		[DllImport("advapi32.dll", SetLastError = true)]
		public static extern int CryptDestroyKey(uint hKey);

		/// <summary>
		/// hKey is zero for unkeyed hash algorithms.
		/// </summary>
		[DllImport("advapi32.dll", SetLastError = true)]
		public static extern int CryptCreateHash(uint hProv, uint Algid, uint hKey, uint dwFlags, out uint phHash);

		/// <summary>
		/// With HP_HASHVAL, pbData replaces the hash value, so a digest computed elsewhere can be
		/// signed.
		/// </summary>
		[DllImport("advapi32.dll", SetLastError = true)]
		public static extern int CryptSetHashParam(uint hHash, uint dwParam, byte[] pbData, uint dwFlags);

		[DllImport("advapi32.dll", SetLastError = true)]
		public static extern int CryptDestroyHash(uint hHash);
	}
}
