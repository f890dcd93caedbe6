/*
 * Pairs two DateTime bounds of a validity period, start then end.
 */
namespace SBX509
{
	public struct TValidity
	{
		public System.DateTime NotBefore;
		public System.DateTime NotAfter;
	}
}
