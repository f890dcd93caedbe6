/*
 * Holds a shared not-implemented message; the private constructor blocks instances.
 */
namespace SBCustomCrypto
{
	public sealed class __Global
	{
		private __Global()
		{
		}
		internal const string SNotImplemented = "Not implemented";
	}
}
