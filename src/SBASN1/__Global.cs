namespace SBASN1
{
	using System;
	using System.Collections;
	using System.Text;
	
	/// <summary>
	/// DER writers: each returns a complete element (tag, length, content).
	/// </summary>
	public class __Global
	{
		// X.690 identifier bytes, the constructed bit included, as TagId compares them.
		public const byte SB_ASN1_BOOLEAN = 0x01;
		public const byte SB_ASN1_INTEGER = 0x02;
		public const byte SB_ASN1_BITSTRING = 0x03;
		public const byte SB_ASN1_OCTETSTRING = 0x04;
		public const byte SB_ASN1_NULL = 0x05;
		public const byte SB_ASN1_OID = 0x06;
		public const byte SB_ASN1_OBJECT = 0x06;
		public const byte SB_ASN1_UTF8STRING = 0x0C;
		public const byte SB_ASN1_PRINTABLESTRING = 0x13;
		public const byte SB_ASN1_IA5STRING = 0x16;
		public const byte SB_ASN1_BMPSTRING = 0x1E;
		public const byte SB_ASN1_SEQUENCE = 0x30;
		public const byte SB_ASN1_SET = 0x31;
		public const byte SB_ASN1_A0 = 0xA0;
		
		/// <summary>
		/// DER length octets: short form below 128, else 0x80 plus the count of big-endian bytes.
		/// </summary>
		public static byte[] WriteSize(uint Len)
		{
			if ( Len < 128 )
				return new byte[] { (byte) Len };
			int N = 1;
			while ( ( N < 4 ) && ( ( Len >> (N * 8) ) != 0 ) )
				N++;
			byte[] Result = new byte[N + 1];
			Result[0] = (byte)(0x80 | N);
			for (int i = N; i > 0; i--, Len >>= 8)
				Result[i] = (byte) Len;
			return Result;
		}
		
		public static byte[] WritePrimitive(byte TagId, byte[] Data)
		{
			int Len = Data == null ? 0 : Data.Length;
			byte[] Size = WriteSize((uint) Len);
			byte[] Result = new byte[1 + Size.Length + Len];
			Result[0] = TagId;
			SBUtils.__Global.Move(Size, 0, Result, 1, Size.Length);
			SBUtils.__Global.Move(Data, 0, Result, 1 + Size.Length, Len);
			return Result;
		}
		
		static byte[] WriteList(byte TagId, IList Items)
		{
			int Len = 0;
			foreach (byte[] Item in Items)
				Len += Item == null ? 0 : Item.Length;
			byte[] Data = new byte[Len];
			Len = 0;
			foreach (byte[] Item in Items)
			{
				if ( Item == null )
					continue;
				SBUtils.__Global.Move(Item, 0, Data, Len, Item.Length);
				Len += Item.Length;
			}
			return WritePrimitive(TagId, Data);
		}
		
		public static byte[] WriteSequence(byte[][] Items)
		{
			return WriteList(SB_ASN1_SEQUENCE, Items);
		}
		
		public static byte[] WriteSequence(ArrayList Items)
		{
			return WriteList(SB_ASN1_SEQUENCE, Items);
		}
		
		/// <summary>
		/// Items are written in the given order, not sorted as DER would sort a SET OF.
		/// </summary>
		public static byte[] WriteSet(byte[][] Items)
		{
			return WriteList(SB_ASN1_SET, Items);
		}
		
		public static byte[] WriteA0(byte[][] Items)
		{
			return WriteList(SB_ASN1_A0, Items);
		}
		
		public static byte[] WriteExplicit(byte[] Data)
		{
			return WritePrimitive(SB_ASN1_A0, Data);
		}
		
		/// <summary>
		/// Data is an unsigned big-endian magnitude: leading zeros are dropped and a zero is put
		/// in front when the top bit is set, so the value stays positive.
		/// </summary>
		public static byte[] WriteInteger(byte[] Data, byte TagId)
		{
			int Len = Data == null ? 0 : Data.Length;
			int Start = 0;
			while ( ( Start < Len - 1 ) && ( Data[Start] == 0 ) )
				Start++;
			bool Pad = ( Len == 0 ) || ( Data[Start] >= 0x80 );
			byte[] Content = new byte[Len - Start + (Pad ? 1 : 0)];
			SBUtils.__Global.Move(Data, Start, Content, Pad ? 1 : 0, Len - Start);
			return WritePrimitive(TagId, Content);
		}
		
		public static byte[] WriteInteger(int Value, byte TagId)
		{
			return WritePrimitive(TagId, new System.Numerics.BigInteger(Value).ToByteArray(false, true));
		}
		
		public static byte[] WriteOID(byte[] Content)
		{
			return WritePrimitive(SB_ASN1_OID, Content);
		}
		
		public static byte[] WriteOctetString(byte[] Data)
		{
			return WritePrimitive(SB_ASN1_OCTETSTRING, Data);
		}
		
		/// <summary>
		/// Writes a leading zero (no unused bits) before the data.
		/// </summary>
		public static byte[] WriteBitString(byte[] Data)
		{
			int Len = Data == null ? 0 : Data.Length;
			byte[] Content = new byte[Len + 1];
			SBUtils.__Global.Move(Data, 0, Content, 1, Len);
			return WritePrimitive(SB_ASN1_BITSTRING, Content);
		}
		
		public static byte[] WriteNULL()
		{
			return WritePrimitive(SB_ASN1_NULL, null);
		}
		
		/// <summary>
		/// One byte per character, as IA5 and the other 8-bit string types take it.
		/// </summary>
		public static byte[] WriteStringPrimitive(byte TagId, string S)
		{
			return WritePrimitive(TagId, Encoding.Latin1.GetBytes(S ?? ""));
		}
		
		public static byte[] WritePrintableString(string S)
		{
			return WriteStringPrimitive(SB_ASN1_PRINTABLESTRING, S);
		}
		
		public static byte[] WritePrintableString(byte[] S)
		{
			return WritePrimitive(SB_ASN1_PRINTABLESTRING, S);
		}
		
		public static byte[] WriteUTF8String(string S)
		{
			return WritePrimitive(SB_ASN1_UTF8STRING, Encoding.UTF8.GetBytes(S ?? ""));
		}
		
		public static byte[] WriteUTF8String(byte[] S)
		{
			return WritePrimitive(SB_ASN1_UTF8STRING, S);
		}
		
		public static byte[] WriteIA5String(string S)
		{
			return WriteStringPrimitive(SB_ASN1_IA5STRING, S);
		}
		
		public static byte[] WriteIA5String(byte[] S)
		{
			return WritePrimitive(SB_ASN1_IA5STRING, S);
		}
		
		public static byte[] WriteVisibleString(string S)
		{
			return WriteStringPrimitive(0x1A, S);
		}
		
		public static byte[] WriteUTCTime(string S)
		{
			return WriteStringPrimitive(0x17, S);
		}
		
		public static byte[] WriteGeneralizedTime(DateTime T)
		{
			return WriteStringPrimitive(0x18, T.ToString("yyyyMMddHHmmss'Z'", System.Globalization.CultureInfo.InvariantCulture));
		}
	}
}
