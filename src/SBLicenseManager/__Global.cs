/*
 * Holds the message for a failed license-key read; the class cannot be instantiated.
 */
using System.Runtime.InteropServices;

namespace SBLicenseManager
{
	[StructLayout(LayoutKind.Auto, CharSet=CharSet.Auto)]
	public sealed class __Global
	{
		internal const string SFailedToReadLicenseKey = "Failed to read license key";

		private __Global()
		{
		}
	}
}
