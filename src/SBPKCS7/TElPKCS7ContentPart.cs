using System.IO;
using System.Runtime.InteropServices;

namespace SBPKCS7
{
	/// <summary>
	/// Represents a single PKCS#7 content part.
	/// </summary>
	[StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
	internal class TElPKCS7ContentPart
	{
		Stream FStream = null;
		int FOffset = 0;
		int FSize = 0;

		byte[] FContent = null;

		private int GetSize()
		{
			// When a stream is set, the region size is reported and any byte array is ignored.
			if (FStream == null)
				return FContent == null ? 0 : FContent.Length;

			return FSize;
		}

		/// <summary>
		/// Reads from the content part.
		/// </summary>
		/// <param name="Buffer">Target buffer to read bytes to.</param>
		/// <param name="StartIndex">Start index of the target buffer to read bytes to.</param>
		/// <param name="Count"># of bytes to read.</param>
		/// <param name="StartOffset">Start offset of the source buffer.</param>
		/// <returns>Number of bytes successfully read.</returns>
		public int Read(ref byte[] Buffer, int StartIndex, int Count, int StartOffset = 0)
		{
			int OldOffset;
			int Result;
			if (FStream == null)
			{
				int ContentLength = FContent == null ? 0 : FContent.Length;
				// Copies at most the bytes left after StartOffset, so a length of 10 with
				// StartOffset 4 and Count 8 copies 6.
				Result = (int)SBUtils.__Global.Min((long)Count, (long)(ContentLength - StartOffset));
				SBUtils.__Global.Move(FContent, StartOffset, Buffer, StartIndex, Result);
			}
			else
			{
				OldOffset = (int)FStream.Position;
				try
				{
					// StartOffset counts from the start of this part's region, so the part's own
					// offset within the stream is added; as above, the read stops at the region's end.
					FStream.Position = (long)(StartOffset + FOffset);
					Result = FStream.Read(Buffer, StartIndex, (int)SBUtils.__Global.Min((long)Count, (long)(FSize - StartOffset)));
				}
				finally
				{
					// Restored in finally so the shared stream keeps its position even when the
					// read throws.
					FStream.Position = (long)OldOffset;
				}
			}

			return Result;
		}

		public int Size
		{
			get { return GetSize(); }
		}
	}
}
