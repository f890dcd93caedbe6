/*
 * Turns integer and boolean property values into byte buffers and back; the readers fall back to
 * the caller's default on short or null input.
 */
namespace SBCryptoProvUtils
{
	/// <summary>
	/// Property values travel as bytes: integers as 4 bytes big-endian, booleans as one byte.
	/// </summary>
	public class __Global
	{
		public static byte[] GetBufferFromInteger(int Value)
		{
			byte[] Result = new byte[4];
			System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(Result, Value);
			return Result;
		}

		public static int GetIntegerPropFromBuffer(byte[] Value, int Default)
		{
			// Only the first 4 bytes are read, so {0,0,1,0,9} gives 256.
			if (Value == null || Value.Length < 4)
				return Default;
			return System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(Value);
		}

		public static byte[] GetBufferFromBool(bool Value)
		{
			return new byte[] { (byte)(Value ? 1 : 0) };
		}

		public static bool GetBoolFromBuffer(byte[] Value, bool Default)
		{
			if (Value == null || Value.Length == 0)
				return Default;
			// Any nonzero first byte reads as true.
			return Value[0] != 0;
		}
	}
}
