/*
 * An RC4-style byte generator built on a 256-byte permutation S and two indices, CI and CJ. The
 * state is keyed from seed material and then stepped once per output byte. The constructor seeds
 * it with 32 bytes from the system cryptographic RNG. Randomize resets S to the identity before
 * keying, while Seed mixes new material into the current S. Both reset CI and CJ to 0 afterwards.
 */
namespace SBRandom
{
	
	
	public class TElRandom
	{
		
		
		private int CI;
		
		private int CJ;
		
		private byte[] S = new byte[256];
		
		public TElRandom()
		{
			byte[] T = new byte[32];
			
			using ( System.Security.Cryptography.RNGCryptoServiceProvider Rng = new System.Security.Cryptography.RNGCryptoServiceProvider() )
				Rng.GetBytes(T);
			Randomize(T);
		}
		
		public void  Randomize(byte[] Seed)
		{
			int i;
			byte B;
			byte[] S2 = new byte[256];
			
			// algorithm initiation
			for ( i = 0; i <= 255; i++ )
				S[i] = (byte)i;
			ushort j = 0;
			ushort I = 0;
			
			B = 0;
			while ( I < 256 )
			{
				// Expands the seed into 256 key bytes. Each seed byte is used four times, shifted
				// right by 0 to 3 bits, and the seed index wraps at the end. With seed {0x80}, S2
				// begins 0x80, 0x40, 0x20, 0x10, 0x80.
				S2[I] = (byte)(((Seed[j] >> B) & 0xFF));
				B++;
				if ( B > 3 )
				{
					j++;
					B = 0;
				}
				
				if ( j >= Seed.Length )
					j = 0;
				I++;
			}
			
			
			CJ = 0;
			for ( i = 0; i <= 255; i++ )
			{
				CJ = (CJ + S[i] + S2[i]) % 256;
				B = S[i];
				S[i] = S[CJ];
				S[CJ] = B;
			}
			
			CJ = 0;
			CI = 0;
		}
		
		public void  Randomize(System.IO.Stream Stream, [System.Runtime.InteropServices.DefaultParameterValue(0)] int Count)
		{
			byte[] Buf;
			if ( Count == 0 )
			{
				Stream.Position = 0;
				// Count 0 means the whole stream, read from position 0. Otherwise at most the
				// bytes left after the current position are read.
				Count = (int) Stream.Length;
			}
			else
				Count = (int) SBUtils.__Global.Min(Stream.Length - Stream.Position, Count);
			Buf = new byte[Count];
			Stream.Read(Buf, 0, Buf.Length);
			Randomize(Buf);
		}
		
		public byte[] Generate(int Count)
		{
			byte[] Result = new byte[Count];
			
			Generate(ref Result, Count);
			return Result;
		}
		
		public void  Generate(ref byte[] Buffer, int Count)
		{
			byte T;
			ushort I;
			int J = 0;
			
			while ( Count > 0 )
			{
				// RC4 output step: advance CI, add S[CI] into CJ, swap the two entries, and emit S
				// at the sum of the swapped pair.
				CI = ((CI + 1) % 256);
				CJ = ((CJ + S[CI]) % 256);
				T = S[CI];
				S[CI] = S[CJ];
				S[CJ] = T;
				I = (ushort)((S[CI] + S[CJ]) % 256);
				Buffer[J] = S[I];
				J++;
				Count--;
			}
		}
		
		public void  Generate(byte[] Buffer, int Offset, int Count)
		{
			byte[] Buf = new byte[Count];
			
			Generate(ref Buf, Count);
			SBUtils.__Global.Move(Buf, 0, Buffer, Offset, Count);
		}
		
		public void  Seed(byte[] Buffer)
		{
			int i;
			byte B;
			byte[] Seed = new byte[256];
			ushort j;
			
			// Null or empty input leaves the state unchanged.
			if ( Buffer == null || Buffer.Length == 0 )
				return ;
			
			ushort I = 0;
			j = 0;
			
			B = 0;
			while ( I < 256 )
			{
				Seed[I] = (byte)(((Buffer[j] >> B) & 0xFF));
				B++;
				if ( B > 3 )
				{
					j++;
					B = 0;
				}
				
				if ( j >= Buffer.Length )
					j = 0;
				I++;
			}
			
			CJ = 0;
			for ( i = 0; i <= 255; i++ )
			{
				CJ = (CJ + S[i] + Seed[i]) % 256;
				B = S[i];
				S[i] = S[CJ];
				S[CJ] = B;
			}
			
			CJ = 0;
			CI = 0;
		}
		
		public void  Generate(System.IO.Stream Stream, int Count)
		{
			byte[] Buf = new byte[Count];
			
			Generate(ref Buf, Buf.Length);
			Stream.Write(Buf, 0, Buf.Length);
		}
	}
}
