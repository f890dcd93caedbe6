/*
 * Wraps PEM encoding and decoding of byte buffers, using a stored header label and passphrase.
 * Both methods call the global routine twice: first to learn the output size, then again after
 * resizing OutBuffer. On failure they empty OutBuffer.
 */
namespace SBPEM
{
	public class TElPEMProcessor : SBUtils.TSBComponentBase
	{
		
		
		protected string FHeader;
		
		protected string FPassphrase;
		
		public bool PEMEncode(byte[] InBuffer, ref byte[] OutBuffer, bool Encrypt)
		{
			int OB = 0;
			__Global.Encode(InBuffer,ref OutBuffer,ref OB, FHeader, Encrypt, FPassphrase);
			SBUtils.__Global.SetLength(ref OutBuffer, OB);
			// The second call writes into the buffer sized by the first; OB then holds the number
			// of bytes actually written.
			bool Result = __Global.Encode(InBuffer,ref OutBuffer,ref OB, FHeader, Encrypt, FPassphrase);
			if ( Result )
			{
				// truncate buffer to correct size
				if ( (OutBuffer == null ? 0 : OutBuffer.Length) != OB )
					SBUtils.__Global.SetLength(ref OutBuffer, OB);
			}
			else
				SBUtils.__Global.SetLength(ref OutBuffer, 0);
			return Result;
		}
		
		public int PEMDecode(byte[] InBuffer, ref byte[] OutBuffer)
		{
			int Result = 0;
			
			int OB = 0;
			// FHeader is passed by reference, so Decode can update the stored header from the
			// input.
			Result = __Global.Decode(InBuffer, ref OutBuffer, FPassphrase, ref OB, ref FHeader);
			// Only the not-enough-space result leads to the sized second call. Any other first
			// result empties OutBuffer and is returned unchanged.
			if ( Result == __Global.PEM_DECODE_RESULT_NOT_ENOUGH_SPACE )
			{
				SBUtils.__Global.SetLength(ref OutBuffer, OB);
				Result = __Global.Decode(InBuffer, ref OutBuffer, FPassphrase, ref OB, ref FHeader);
				if ( Result == 0 )
				{
					if ( (OutBuffer == null ? 0 : OutBuffer.Length) != OB )
						SBUtils.__Global.SetLength(ref OutBuffer, OB);
				}
				else
					SBUtils.__Global.SetLength(ref OutBuffer, 0);
			}
			else
				SBUtils.__Global.SetLength(ref OutBuffer, 0);
			return Result;
		}
		
		public TElPEMProcessor() : base()
		{
		}
		public string Header
		{
			get
			{
				return FHeader;
			}
			set
			{
				FHeader = value;
			}
		}
		public string Passphrase
		{
			get
			{
				return FPassphrase;
			}
			set
			{
				FPassphrase = value;
			}
		}
	}
}
