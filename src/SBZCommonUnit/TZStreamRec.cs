namespace SBZCommonUnit
{
	public class TZStreamRec
	{
		
		
		public byte[] next_in;
		
		/// <summary>
		/// Read position inside next_in; avail_in counts the bytes left from there.
		/// </summary>
		public uint next_in_index;
		
		
		public int avail_in;
		
		public int total_in;
		
		public byte[] next_out;
		
		/// <summary>
		/// Write position inside next_out; avail_out counts the free bytes left from there.
		/// </summary>
		public uint next_out_index;
		
		
		public int avail_out;
		
		public int total_out;
		
		public string msg;
		
		public object @internal;
		
		public TAlloc zalloc;
		
		public TFree zfree;
		
		public byte[] AppData;
		
		public int data_type;
		// best guess about the data type: ascii or binary
		public uint adler;
		// adler32 value of the uncompressed data
		public int reserved; // reserved for future use
		
		public TZStreamRec()
		{
		}
	}
}
