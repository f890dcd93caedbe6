/*
 * MD5 working state: four chaining words, a byte count, and a 64-byte block buffer with its fill
 * count, which Initialize allocates.
 */
namespace SBMD
{
	
	
	public struct TMD5Context
	{
		
		public long Size;
		
		public byte[] Buffer;
		
		
		public uint BufSize;
		
		public uint A;
		
		public uint B;
		
		public uint C;
		
		public uint D;
		
		
		public void Initialize()
		{
			Buffer = new byte[64];
		}
	}
}
