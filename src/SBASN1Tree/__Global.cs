namespace SBASN1Tree
{
	using System.Numerics;
	
	public class __Global
	{
		/// <summary>
		/// Reads the content as a big-endian two's complement integer.
		/// </summary>
		public static int ASN1ReadInteger(TElASN1SimpleTag Tag)
		{
			return (int) new BigInteger(Tag.Content, false, true);
		}
		
		public static void  ASN1WriteInteger(TElASN1SimpleTag Tag, int Value)
		{
			Tag.TagId = SBASN1.__Global.SB_ASN1_INTEGER;
			Tag.Content = new BigInteger(Value).ToByteArray(false, true);
		}
	}
}
