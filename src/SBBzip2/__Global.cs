/*
 * Compresses or decompresses data in chunks through a bzip2 engine kept in TBzip2Context.strm, and
 * passes each piece of output to a caller's callback. A caller initializes the context, feeds any
 * number of chunks through Compress or Decompress, then calls the matching Finalize method, which
 * ends the engine and clears strm. Each chunk is copied into a TSBByteArray and set as next_in.
 * The engine is then run again and again on one reused output window for as long as each run fills
 * that window completely. The bytes from each run are copied into Buffer and handed to OutputFunc.
 */
using System;

namespace SBBzip2 {
	public class __Global {
		internal const string SBzip2InitializationFailed = "Bzip2 initialization failed";
		internal const string SCompressionFailed = "Compression failed, error %d";
		internal const string SDecompressionFailed = "Decompression failed, error %d";

		public static void InitializeCompression(ref TBzip2Context Context, int CompressionLevel) {
			 
			int ret;
			Context.strm = new SBBzip2Types.bz_stream();
			// In the bzlib signature the arguments after the stream are block size (taken from
			// CompressionLevel, 1 to 9 in bzlib), verbosity 0 and work factor 30.
			ret = SBBzlib.__Global.BZ2_bzCompressInit(Context.strm, CompressionLevel, 0, 30);
			if(ret != SBBzlib.__Global.BZ_OK)
				throw new SBBzip2.EElBzip2Error(SBzip2InitializationFailed);

		}


		public static void InitializeDecompression(ref TBzip2Context Context) {
			 
			Context.strm = new SBBzip2Types.bz_stream();
			// In the bzlib signature 0 is verbosity and false turns off the small-memory decoding
			// mode.
			SBBzlib.__Global.BZ2_bzDecompressInit(Context.strm, 0, false);

		}


		public static void Compress(ref TBzip2Context Context, byte[] InBuffer, int InStartIndex, UInt32 InSize, SBBzip2.TSBBzip2OutputFunc OutputFunc, object Param) {
			SBBzip2Utils.TSBByteArray source = new SBBzip2Utils.TSBByteArray((int)InSize);
			SBBzip2Utils.TSBByteArray dest;
			SBBzip2Utils.TSBByteArrayPointer src, dst;
			byte[] Buffer = null;
			int ret;
			int OutSize;
			int n;
			
			// An empty chunk would give a zero-byte output window, which the loop below never leaves.
			if (InSize == 0)
				return;

			// The output window is the same size as the input chunk, so a 1000-byte chunk gets a
			// 1000-byte window, and larger output simply takes more passes.
			OutSize = (int)InSize;
			dest = new SBBzip2Utils.TSBByteArray(OutSize);

			src = new SBBzip2Utils.TSBByteArrayPointer(source, "source");
			dst = new SBBzip2Utils.TSBByteArrayPointer(dest, "dest");
			try {
				// Copies InBuffer[InStartIndex] through InBuffer[InStartIndex + InSize - 1], so
				// the caller must make sure that range exists in InBuffer.
				for(n = 0; n <= (int)(InSize - 1); n++)
					source.SetData(InBuffer[n + InStartIndex], n);
			
				Context.strm.next_in = src;
				Context.strm.avail_in = (int)InSize;

				do {
					Context.strm.next_out = dst;
					// Resetting Offset makes every pass write from the start of dest, which is
					// reused and already drained by the previous pass.
					Context.strm.next_out.Offset = 0;

					Context.strm.avail_out = OutSize;
					// BZ_RUN takes in all the input it can but may hold compressed output back
					// until later calls or BZ_FINISH.
					ret = SBBzlib.__Global.BZ2_bzCompress(Context.strm, SBBzlib.__Global.BZ_RUN);

					if (ret != SBBzlib.__Global.BZ_RUN_OK) {
						throw new Exception(string.Format(SCompressionFailed.Replace("%d", "{0}"), ret.ToString()));
					}
					else 
						if(OutSize - Context.strm.avail_out > 0)  {
							// Produced bytes are the window size minus what is left; with a
							// 1000-byte window and avail_out at 640, 360 bytes are copied out.
							SBUtils.__Global.SetLength(ref Buffer, OutSize - Context.strm.avail_out);
							for(int NIdx = 0; NIdx < (OutSize - Context.strm.avail_out); NIdx++)
								Buffer[NIdx] = dest.GetData(NIdx);
							// A false return from the callback stops any further passes for this
							// chunk.
							if(!OutputFunc(Buffer, 0, OutSize - Context.strm.avail_out, Param)) {
								break ;
							}
						}

				} while (Context.strm.avail_out == 0);

			} finally {

				// The copy through an object variable is needed because a ref object parameter
				// cannot take a typed variable directly; the typed variable is then read back with
				// "as".
				object prog_temp = src;
				SBUtils.__Global.FreeAndNil(ref prog_temp);
				src = prog_temp as SBBzip2Utils.TSBByteArrayPointer;
				object prog_temp1 = dst;
				SBUtils.__Global.FreeAndNil(ref prog_temp1);
				dst = prog_temp1 as SBBzip2Utils.TSBByteArrayPointer;
				object prog_temp2 = source;
				SBUtils.__Global.FreeAndNil(ref prog_temp2);
				source = prog_temp2 as SBBzip2Utils.TSBByteArray;
				object prog_temp3 = dest;
				SBUtils.__Global.FreeAndNil(ref prog_temp3);
				dest = prog_temp3 as SBBzip2Utils.TSBByteArray;

			}


		}

		
        public static void Decompress(ref TBzip2Context Context, byte[] InBuffer, int InStartIndex, UInt32 InSize, SBBzip2.TSBBzip2OutputFunc OutputFunc, object Param) {
			SBBzip2Utils.TSBByteArray source = new SBBzip2Utils.TSBByteArray((int)InSize);
			SBBzip2Utils.TSBByteArray dest;
			SBBzip2Utils.TSBByteArrayPointer src, dst;
			int OutSize;
			int n, ret;
			byte[] Buffer = null;

			if (InSize == 0)
				return;

			// Decompressed data is usually larger than its input, so this window often fills; a
			// 100-byte chunk that expands to 900 bytes needs at least nine full passes.
			OutSize = (int)InSize;
			dest = new SBBzip2Utils.TSBByteArray(OutSize);
			src = new SBBzip2Utils.TSBByteArrayPointer(source, "source");
			dst = new SBBzip2Utils.TSBByteArrayPointer(dest, "dest");

			try {

				for(n = 0; n <= (int)(InSize - 1); n++)
					source.SetData(InBuffer[n + InStartIndex], n);
 
				Context.strm.next_in = src;
				Context.strm.avail_in = (int)InSize;
				do {
					Context.strm.next_out = dst;
					Context.strm.next_out.Offset = 0;

					Context.strm.avail_out = OutSize;
					ret = SBBzlib.__Global.BZ2_bzDecompress(Context.strm);

					// BZ_OK means more input is needed and BZ_STREAM_END means the compressed
					// stream ended; any other code throws with its number.
					if ((ret != SBBzlib.__Global.BZ_OK) && (ret != SBBzlib.__Global.BZ_RUN_OK) && (ret != SBBzlib.__Global.BZ_STREAM_END))
						throw new Exception(string.Format(SDecompressionFailed.Replace("%d", "{0}"), ret.ToString()));
					else
						if(OutSize - Context.strm.avail_out > 0)  {
							SBUtils.__Global.SetLength(ref Buffer, OutSize - Context.strm.avail_out);
							for(int NIdx = 0; NIdx < (OutSize - Context.strm.avail_out); NIdx++)
								Buffer[NIdx] = dest.GetData(NIdx);
							// Unlike in Compress, the callback's return value does not stop the
							// loop here.
							OutputFunc(Buffer, 0, OutSize - Context.strm.avail_out, Param);
						}

					// Once the stream has ended, further passes would have nothing to decode even
					// if the last window was full.
					if (ret == SBBzlib.__Global.BZ_STREAM_END)
						break ;

				} while (Context.strm.avail_out == 0);

			} finally  {
				object prog_temp4 = src;
				SBUtils.__Global.FreeAndNil(ref prog_temp4);
				src = prog_temp4 as SBBzip2Utils.TSBByteArrayPointer;
				object prog_temp5 = dst;
				SBUtils.__Global.FreeAndNil(ref prog_temp5);
				dst = prog_temp5 as SBBzip2Utils.TSBByteArrayPointer;
				object prog_temp6 = source;
				SBUtils.__Global.FreeAndNil(ref prog_temp6);
				source = prog_temp6 as SBBzip2Utils.TSBByteArray;
				object prog_temp7 = dest;
				SBUtils.__Global.FreeAndNil(ref prog_temp7);
				dest = prog_temp7 as SBBzip2Utils.TSBByteArray;
			}

		}


		public static void FinalizeCompression(ref TBzip2Context Context, SBBzip2.TSBBzip2OutputFunc OutputFunc, object Param) {
			// Flushing uses a fixed 64 KiB window, whatever the size of the chunks that came
			// before.
			SBBzip2Utils.TSBByteArray dest = new SBBzip2Utils.TSBByteArray(65536);
			SBBzip2Utils.TSBByteArrayPointer dst = new SBBzip2Utils.TSBByteArrayPointer(dest, "dest");
			int ret;
			byte[] Buffer = null;
			int n;
			try {
			
				// With no new input, BZ_FINISH empties the engine's buffered block and writes the
				// end of the stream.
				Context.strm.next_in = null;
				Context.strm.avail_in = 0;
				do {
 
					Context.strm.next_out = dst;
					Context.strm.next_out.Offset = 0;

					Context.strm.avail_out = 65536;

					ret = SBBzlib.__Global.BZ2_bzCompress(Context.strm, SBBzlib.__Global.BZ_FINISH);

					// BZ_FINISH_OK means more flushed output is waiting; BZ_STREAM_END means the
					// stream is complete.
					if ((ret != SBBzlib.__Global.BZ_FINISH_OK) && (ret != SBBzlib.__Global.BZ_STREAM_END))  {
						throw new Exception(string.Format(SCompressionFailed.Replace("%d", "{0}"), ret.ToString()));
					} else
						if(65536 - Context.strm.avail_out > 0)  {
							SBUtils.__Global.SetLength(ref Buffer, 65536 - Context.strm.avail_out);
							for(n = 0; n <= (65536 - Context.strm.avail_out - 1); n++)
								Buffer[n] = dest.GetData(n);
							if(!OutputFunc(Buffer, 0, 65536 - Context.strm.avail_out, Param)) {
								break ;
							}
						}

					// After BZ_STREAM_END the stream is finished, so it is not called again even if
					// the window was filled.
					if (ret == SBBzlib.__Global.BZ_STREAM_END)
						break ;

				} while (Context.strm.avail_out == 0);
 
				// The engine state is ended only after the flush loop finishes without throwing,
				// and strm is then cleared, so the context needs InitializeCompression again
				// before reuse.
				SBBzlib.__Global.BZ2_bzCompressEnd(Context.strm);

				object prog_temp8 = Context.strm;
				SBUtils.__Global.FreeAndNil(ref prog_temp8);
				Context.strm = prog_temp8 as SBBzip2Types.bz_stream;

			} finally  {
 				object prog_temp9 = dst;
				SBUtils.__Global.FreeAndNil(ref prog_temp9);
				dst = prog_temp9 as SBBzip2Utils.TSBByteArrayPointer;
				object prog_temp10 = dest;
				SBUtils.__Global.FreeAndNil(ref prog_temp10);
				dest = prog_temp10 as SBBzip2Utils.TSBByteArray;
			}


		}

		
        public static void FinalizeDecompression(ref TBzip2Context Context, SBBzip2.TSBBzip2OutputFunc OutputFunc, object Param) {
         	// Decompression has no buffered output left to flush here, so finalizing only ends the
         	// engine and clears strm. InitializeDecompression must be called again before the
         	// context is reused.
         	SBBzlib.__Global.BZ2_bzDecompressEnd(Context.strm);
			object prog_temp11 = Context.strm;
			SBUtils.__Global.FreeAndNil(ref prog_temp11);
			Context.strm = prog_temp11 as SBBzip2Types.bz_stream;
		}
	}
}
