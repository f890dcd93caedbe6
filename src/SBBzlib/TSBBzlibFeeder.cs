using System;
using System.IO;
using System.Threading;
using ICSharpCode.SharpZipLib.BZip2;

namespace SBBzlib
{
	// SharpZipLib's decompressor pulls its input and cannot resume after running dry, while
	// bzlib is pushed one chunk at a time: a worker thread decompresses from this stream, whose
	// Read waits for the chunks BZ2_bzDecompress pushes. Everything is guarded by lock(this).
	internal class TSBBzlibFeeder : Stream
	{
		private byte[] FInput = new byte[0];
		private int FInputPos;
		private bool FStarved;
		private bool FClosed;
		private MemoryStream FOutput;
		private Thread FWorker;
		internal bool Done;
		internal bool Failed;

		internal TSBBzlibFeeder(MemoryStream Output)
		{
			FOutput = Output;
			FWorker = new Thread(Run) { IsBackground = true };
			FWorker.Start();
		}

		private void Run()
		{
			bool ok = false;
			try
			{
				using (BZip2InputStream bz = new BZip2InputStream(this) { IsStreamOwner = false })
				{
					byte[] buf = new byte[65536];
					int n;
					while ((n = bz.Read(buf, 0, buf.Length)) > 0)
						lock (this)
							FOutput.Write(buf, 0, n);
				}
				ok = true;
			}
			catch (Exception)
			{
			}
			lock (this)
			{
				Done = ok;
				Failed = !ok;
				Monitor.PulseAll(this);
			}
		}

		// Called under lock(this); the previous chunk is used up unless the worker has stopped.
		internal void Push(byte[] Data)
		{
			FInput = Data;
			FInputPos = 0;
			FStarved = false;
			Monitor.PulseAll(this);
		}

		// Called under lock(this): returns once the worker has turned all pushed input into output.
		internal void WaitIdle()
		{
			while (!FStarved && !Done && !Failed)
				Monitor.Wait(this);
		}

		public override int Read(byte[] buffer, int offset, int count)
		{
			lock (this)
			{
				while (FInputPos == FInput.Length && !FClosed)
				{
					FStarved = true;
					Monitor.PulseAll(this);
					Monitor.Wait(this);
				}
				int n = Math.Min(count, FInput.Length - FInputPos);
				Array.Copy(FInput, FInputPos, buffer, offset, n);
				FInputPos += n;
				return n;
			}
		}

		protected override void Dispose(bool disposing)
		{
			lock (this)
			{
				FClosed = true;
				Monitor.PulseAll(this);
			}
			FWorker.Join();
			base.Dispose(disposing);
		}

		public override bool CanRead { get { return true; } }
		public override bool CanSeek { get { return false; } }
		public override bool CanWrite { get { return false; } }
		public override long Length { get { throw new NotSupportedException(); } }
		public override long Position { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
		public override void Flush() { }
		public override long Seek(long offset, SeekOrigin origin) { throw new NotSupportedException(); }
		public override void SetLength(long value) { throw new NotSupportedException(); }
		public override void Write(byte[] buffer, int offset, int count) { throw new NotSupportedException(); }
	}
}
