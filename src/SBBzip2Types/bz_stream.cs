namespace SBBzip2Types
{
	public class bz_stream
	{
		public SBBzip2Utils.TSBByteArrayPointer next_in;
		public SBBzip2Utils.TSBByteArrayPointer next_out;
		public int avail_in;
		public int avail_out;

		// Output made but not yet handed out through next_out, read from pendingPos on.
		internal System.IO.MemoryStream pending;
		internal int pendingPos;
		internal ICSharpCode.SharpZipLib.BZip2.BZip2OutputStream compressor;
		internal SBBzlib.TSBBzlibFeeder feeder;
	}
}
