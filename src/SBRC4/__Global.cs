namespace SBRC4
{
	/// <summary>
	/// RC4 (Schneier, Applied Cryptography 17.1). The keystream goes on from call to call, and
	/// the output buffer may be the input buffer.
	/// </summary>
	public class __Global
	{
		public static void Initialize(ref TRC4Context Context, byte[] Key)
		{
			Context.S = new byte[256];
			for (int i = 0; i < 256; i++)
				Context.S[i] = (byte)i;
			int j = 0;
			for (int i = 0; i < 256; i++)
			{
				j = (j + Context.S[i] + Key[i % Key.Length]) & 0xFF;
				byte T = Context.S[i];
				Context.S[i] = Context.S[j];
				Context.S[j] = T;
			}
			Context.I = 0;
			Context.J = 0;
		}

		// OutBuffer is allocated when null or short.
		public static bool Encrypt(ref TRC4Context Context, byte[] InBuffer, ref byte[] OutBuffer, uint Size)
		{
			if (OutBuffer == null || OutBuffer.Length < Size)
				SBUtils.__Global.SetLength(ref OutBuffer, (int)Size);
			byte[] S = Context.S;
			for (int k = 0; k < Size; k++)
			{
				Context.I = (byte)(Context.I + 1);
				Context.J = (byte)(Context.J + S[Context.I]);
				byte T = S[Context.I];
				S[Context.I] = S[Context.J];
				S[Context.J] = T;
				OutBuffer[k] = (byte)(InBuffer[k] ^ S[(byte)(S[Context.I] + S[Context.J])]);
			}
			return true;
		}

		public static bool Decrypt(ref TRC4Context Context, byte[] InBuffer, ref byte[] OutBuffer, uint Size)
		{
			return Encrypt(ref Context, InBuffer, ref OutBuffer, Size);
		}
	}
}
