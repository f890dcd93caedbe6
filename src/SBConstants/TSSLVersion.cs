/*
 * A protocol version as two bytes, major then minor.
 */
namespace SBConstants {
public struct TSSLVersion
{
	public  byte Major;
	
	public  byte Minor;
}
}
