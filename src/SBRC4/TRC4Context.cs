/*
 * Holds the RC4 state that carries the keystream from one call to the next.
 */
namespace SBRC4
{
	public struct TRC4Context
	{
		public byte[] S;
		public byte I;
		public byte J;
	}
}
