/*
 * Emulates the bzlib compression and decompression calls on top of SharpZipLib. Compression writes
 * each input chunk into a BZip2OutputStream that fills the stream's pending buffer. Decompression
 * pushes chunks to a feeder whose worker thread fills that same buffer. Both paths copy pending
 * output into next_out through Drain, so a caller keeps calling while output space runs short.
 * Init must come before the matching call, and End after it.
 */
using System;
using System.IO;
using ICSharpCode.SharpZipLib.BZip2;
using SBBzip2Types;

namespace SBBzlib
{
	// The bzlib.h calls the bzip2 unit uses, over SharpZipLib's streams.
	public class __Global
	{
		public const int BZ_RUN = 0;
		public const int BZ_FINISH = 2;

		public const int BZ_OK = 0;
		public const int BZ_RUN_OK = 1;
		public const int BZ_FINISH_OK = 3;
		public const int BZ_STREAM_END = 4;
		public const int BZ_PARAM_ERROR = -2;
		public const int BZ_DATA_ERROR = -4;

		public static int BZ2_bzCompressInit(bz_stream strm, int blockSize100k, int verbosity, int workFactor)
		{
			// Only block sizes 1 to 9 are accepted. Verbosity and workFactor are ignored.
			if (blockSize100k < 1 || blockSize100k > 9)
				return BZ_PARAM_ERROR;
			strm.pending = new MemoryStream();
			strm.pendingPos = 0;
			// With IsStreamOwner off, disposing the compressor leaves the pending MemoryStream
			// usable, so its final bytes can still be drained.
			strm.compressor = new BZip2OutputStream(strm.pending, blockSize100k) { IsStreamOwner = false };
			return BZ_OK;
		}

		// Unlike libbzip2, a call with nothing to do is not an error, and a finished stream keeps
		// answering BZ_STREAM_END.
		public static int BZ2_bzCompress(bz_stream strm, int action)
		{
			if (strm.compressor != null)
			{
				if (strm.avail_in > 0)
				{
					byte[] data = TakeInput(strm);
					strm.compressor.Write(data, 0, data.Length);
				}
				if (action == BZ_FINISH)
				{
					// Disposing the SharpZipLib stream finishes it, writing the last block and the
					// stream end into pending.
					strm.compressor.Dispose();
					strm.compressor = null;
				}
			}
			Drain(strm);
			if (strm.compressor != null)
				return BZ_RUN_OK;
			// Example: with 100 bytes pending and avail_out 60, this call drains 60 and returns
			// BZ_FINISH_OK. A later call with room for 40 drains the rest, resets the buffer and
			// returns BZ_STREAM_END.
			return strm.pendingPos < strm.pending.Length ? BZ_FINISH_OK : BZ_STREAM_END;
		}

		public static int BZ2_bzCompressEnd(bz_stream strm)
		{
			if (strm.compressor != null)
				strm.compressor.Dispose();
			strm.compressor = null;
			strm.pending = null;
			return BZ_OK;
		}

		public static int BZ2_bzDecompressInit(bz_stream strm, int verbosity, bool small)
		{
			strm.pending = new MemoryStream();
			strm.pendingPos = 0;
			strm.feeder = new TSBBzlibFeeder(strm.pending);
			return BZ_OK;
		}

		public static int BZ2_bzDecompress(bz_stream strm)
		{
			// Locking the feeder matches its own lock(this), so pushing, waiting and draining
			// cannot interleave with the worker's writes to pending.
			lock (strm.feeder)
			{
				if (strm.avail_in > 0)
					strm.feeder.Push(TakeInput(strm));
				// Waits until the worker has consumed the whole pushed chunk or has stopped, so
				// the drain that follows sees all output for that chunk.
				strm.feeder.WaitIdle();
				Drain(strm);
				if (strm.feeder.Failed)
					return BZ_DATA_ERROR;
				// End is reported only once the worker has finished and every byte it produced has
				// been handed out.
				return strm.feeder.Done && strm.pendingPos == strm.pending.Length ? BZ_STREAM_END : BZ_OK;
			}
		}

		public static int BZ2_bzDecompressEnd(bz_stream strm)
		{
			// Disposing the feeder wakes the worker thread and joins it.
			strm.feeder.Dispose();
			strm.feeder = null;
			strm.pending = null;
			return BZ_OK;
		}

		private static byte[] TakeInput(bz_stream strm)
		{
			// Input cells hold ints, and each one is cut to a byte.
			byte[] data = new byte[strm.avail_in];
			for (int i = 0; i < data.Length; i++)
				data[i] = (byte)strm.next_in.GetData(i);
			strm.next_in.Offset += data.Length;
			strm.avail_in = 0;
			return data;
		}

		private static void Drain(bz_stream strm)
		{
			// Copies at most avail_out bytes. GetBuffer returns the backing array, whose valid
			// part ends at Length.
			int n = (int)Math.Min(strm.avail_out, strm.pending.Length - strm.pendingPos);
			byte[] data = strm.pending.GetBuffer();
			for (int i = 0; i < n; i++)
				strm.next_out.SetData(data[strm.pendingPos + i], i);
			strm.next_out.Offset += n;
			strm.avail_out -= n;
			strm.pendingPos += n;
			// Once everything has been handed out, the buffer is emptied so it does not grow
			// across calls.
			if (strm.pendingPos == strm.pending.Length)
			{
				strm.pending.SetLength(0);
				strm.pendingPos = 0;
			}
		}
	}
}
