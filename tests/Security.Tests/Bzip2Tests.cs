/*
 * Checks the bzip2 code against SharpZipLib in both directions. Data is fed in chunks through the
 * required sequence of Initialize, repeated Compress or Decompress, then Finalize. Output arrives
 * through a callback that appends to a stream. Further tests cover empty chunks, corrupted input,
 * out-of-range levels and low-level stream-end codes.
 */
using System;
using System.IO;
using System.Text;
using ICSharpCode.SharpZipLib.BZip2;
using SBBzip2;
using SBBzip2Types;
using SBBzip2Utils;
using Xunit;
using Bzlib = SBBzlib.__Global;

namespace Security.Tests
{
	public class Bzip2Tests
	{
		static byte[] Text(int Size)
		{
			string[] words = { "alpha", "bravo", "charlie", "delta", "echo", "foxtrot", "golf", "hotel", "india" };
			// Seed 4 makes the generated text identical on every run.
			Random rnd = new Random(4);
			StringBuilder sb = new StringBuilder();
			while (sb.Length < Size)
				sb.Append(words[rnd.Next(words.Length)]).Append(rnd.Next(12) == 0 ? ".\n" : " ");
			// ToString(0, Size) cuts the last word so the length is exactly Size.
			return Encoding.ASCII.GetBytes(sb.ToString(0, Size));
		}

		static byte[] SharpZip(byte[] Data)
		{
			MemoryStream z = new MemoryStream();
			BZip2.Compress(new MemoryStream(Data), z, true, 1);
			return z.ToArray();
		}

		// Feeds Data in chunks of the given sizes (the last one repeats) and collects the output.
		static byte[] Run(bool Compressing, byte[] Data, params int[] Chunks)
		{
			TBzip2Context ctx = new TBzip2Context();
			MemoryStream output = new MemoryStream();
			// The callback appends each block and returns true; its fourth argument is ignored.
			TSBBzip2OutputFunc func = (b, o, c, p) => { output.Write(b, o, c); return true; };
			if (Compressing)
				SBBzip2.__Global.InitializeCompression(ref ctx, 9);
			else
				SBBzip2.__Global.InitializeDecompression(ref ctx);
			for (int i = 0, k = 0; i < Data.Length; k++)
			{
				// The chunk size is capped at the remaining bytes, and a zero size makes an empty
				// call that leaves i unchanged.
				uint n = (uint)Math.Min(Chunks[Math.Min(k, Chunks.Length - 1)], Data.Length - i);
				if (Compressing)
					SBBzip2.__Global.Compress(ref ctx, Data, i, n, func, null);
				else
					SBBzip2.__Global.Decompress(ref ctx, Data, i, n, func, null);
				i += (int)n;
			}
			if (Compressing)
				SBBzip2.__Global.FinalizeCompression(ref ctx, func, null);
			else
				SBBzip2.__Global.FinalizeDecompression(ref ctx, func, null);
			return output.ToArray();
		}

		[Fact]
		public void CompressesInChunks()
		{
			byte[] data = Text(1 << 20);
			byte[] z = Run(true, data, 100000);
			// BZh is the bzip2 stream magic, and 9 is the block-size digit for level 9.
			Assert.Equal("BZh9", Encoding.ASCII.GetString(z, 0, 4));
			MemoryStream back = new MemoryStream();
			new BZip2InputStream(new MemoryStream(z)).CopyTo(back);
			Assert.Equal(data, back.ToArray());
		}

		[Theory]
		[InlineData(1)]
		[InlineData(1 << 20)]
		public void DecompressesInChunks(int Chunk)
		{
			byte[] data = Text(300000);
			// Chunk 1 feeds single bytes, while 1 << 20 passes the whole input in one call.
			Assert.Equal(data, Run(false, SharpZip(data), Chunk));
		}

		[Fact]
		public void EmptyChunksAreSkipped()
		{
			byte[] data = Text(5000);
			// Sizes 0 then 1000: the first call is empty, then 1000-byte chunks follow.
			byte[] z = Run(true, data, 0, 1000);
			Assert.Equal(data, Run(false, z, 0, 100));
		}

		[Fact]
		public void CorruptDataFailsDecompression()
		{
			byte[] z = SharpZip(Text(300000));
			// Flipping bits in the middle corrupts a block; -4 is bzlib's data-error code.
			z[z.Length / 2] ^= 0x55;
			Exception e = Assert.Throws<Exception>(() => Run(false, z, 4096));
			Assert.Equal("Decompression failed, error -4", e.Message);
		}

		[Theory]
		[InlineData(0)]
		[InlineData(10)]
		public void LevelOutOfRangeIsRefused(int Level)
		{
			TBzip2Context ctx = new TBzip2Context();
			// Levels must lie in 1 to 9, so 0 and 10 are refused.
			Assert.Throws<EElBzip2Error>(() => SBBzip2.__Global.InitializeCompression(ref ctx, Level));
		}

		[Fact]
		public void FinishedStreamKeepsAnsweringStreamEnd()
		{
			bz_stream s = new bz_stream();
			// Arguments are block size 1, verbosity 0 and work factor 30.
			Assert.Equal(Bzlib.BZ_OK, Bzlib.BZ2_bzCompressInit(s, 1, 0, 30));
			s.next_out = new TSBByteArrayPointer(new TSBByteArray(100), "dest");
			int[] codes = new int[4];
			for (int i = 0; i < codes.Length; i++)
			{
				// Each call gets a fresh 10-byte window at offset 0.
				s.next_out.Offset = 0;
				s.avail_out = 10;
				codes[i] = Bzlib.BZ2_bzCompress(s, Bzlib.BZ_FINISH);
			}
			// An empty stream is 14 bytes: two windows of 10, then only BZ_STREAM_END.
			Assert.Equal(new[] { Bzlib.BZ_FINISH_OK, Bzlib.BZ_STREAM_END, Bzlib.BZ_STREAM_END, Bzlib.BZ_STREAM_END }, codes);
			// Once the stream has ended, nothing more is written, so the window stays untouched.
			Assert.Equal(10, s.avail_out);
			Assert.Equal(Bzlib.BZ_OK, Bzlib.BZ2_bzCompressEnd(s));
		}
	}
}
