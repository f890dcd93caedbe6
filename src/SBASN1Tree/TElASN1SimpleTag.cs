/*
 * Encodes a primitive ASN.1 element whose content is held in a TElASN1DataSource, writing it
 * either to a byte buffer or to a stream. The inherited flags select one of three layouts. With
 * FWriteHeader false, only the content is written. With FUndefSize set, the output is the tag,
 * 0x80, the content, then two zero bytes. Otherwise it is the tag, a definite length and the
 * content. GetEncodedLen computes these same sizes without writing anything.
 */
namespace SBASN1Tree
{
	public class TElASN1SimpleTag : TElASN1CustomTag
	{
		/// <summary>
		/// Stores the content bytes behind Content. It is created in the constructor and freed by
		/// Dispose(true).
		/// </summary>
		protected internal TElASN1DataSource FDataSource;
		
		/// <summary>
		/// Writes the indefinite-length form, which totals content length + 4. For 5 content bytes
		/// Size must be at least 9; a smaller Size returns false and sets Size to 9.
		/// </summary>
		protected bool SaveToBufferUndefSize(ref byte[] Buffer, ref int Size)
		{
			bool Result = false;
			byte[] Data;
			
			Data = Content;
			if ( Data == null )
				Data = new byte[0];
			if ( (4 + Data.Length) > Size )
			{
				Size = (4 + Data.Length);
				Result = false;
			}
			else
			{
				// The buffer is sized to the caller's Size, which may be larger than what is
				// written. Size is then reset to the written count.
				if ( (Buffer == null ? 0 : Buffer.Length) != Size )
					Buffer = new byte[Size];
				Buffer[0] = this.FTagId;
				Buffer[1] = 128;
				SBUtils.__Global.Move(Data, 0, Buffer, 2, Data.Length);
				Buffer[2 + Data.Length] = 0;
				Buffer[3 + Data.Length] = 0;
				Result = true;
				Size = (Data.Length + 4);
			}
			return Result;
		}
		
		protected override bool GetConstrained()
		{
			return false;
		}
		
		protected void  SetContent(byte[] Value)
		{
			FDataSource.Init(Value);
		}
		
		protected byte[] GetContent()
		{
			byte[] Result = null;
			
			Result = FDataSource.ToBuffer();
			
			return Result;
		}
		
		protected internal override long GetEncodedLen()
		{
			long Result = 0;
			
			
			long I, J;
			
			I = FDataSource.Size;
			if ( ! FWriteHeader )
				Result = I;
			else if ( FUndefSize )
				Result = I + 4;
			else
			{
				J = I;
				if ( J <= 127 )
					I = 1;
				else
				{
					I = 1;
					while ( J > 0 )
					{
						J = J >> 8;
						I++;
					}
				}
				Result = 1 + I + FDataSource.Size;
			}
			return Result;
		}
		
		protected override void  Dispose(bool Disposing)
		{
			if ( ! IsDisposed )
			{
				try
				{
					if ( Disposing )
					{
						// FreeAndNil takes an object reference, so the field goes through a
						// temporary and is read back afterwards.
						object TempObj = FDataSource;
						SBUtils.__Global.FreeAndNil(ref TempObj);
						FDataSource = TempObj as TElASN1DataSource;
					}
				}
				finally
				{
					base.Dispose(Disposing);
				}
			}
		}
		
		public TElASN1SimpleTag() : base()
		{
			FDataSource = new TElASN1DataSource();
		}
		
		public override bool LoadFromBuffer(byte[] Buffer)
		{
			bool Result = false;
			return Result;
		}
		
		/// <summary>
		/// Size carries the caller's capacity. If it is too small, the method returns false, writes
		/// nothing and leaves the needed length in Size. Callers therefore probe with 0, resize,
		/// then call again.
		/// </summary>
		public override bool SaveToBuffer(ref byte[] Buffer, ref int Size)
		{
			bool Result = false;
			
			byte[] Data = default(byte[]);
			int Len;
			int i;
			
			
			int O;
			int P;
			
			Data = Content;
			if ( Data == null )
				Data = new byte[0];
			if ( ! FWriteHeader )
			{
				if ( Size < Data.Length )
				{
					Size = Data.Length;
					Result = false;
				}
				else
				{
					Size = Data.Length;
					if ( (Buffer == null ? 0 : Buffer.Length) != Size )
						Buffer = new byte[Size];
					SBUtils.__Global.Move(Data, 0, Buffer, 0, Size);
					Size = Data.Length;
					Result = true;
				}
				return Result;
			}
			else if ( FUndefSize )
			{
				Result = SaveToBufferUndefSize(ref Buffer,ref Size);
				return Result;
			}
			// i counts the length octets. Content of 200 bytes gives i = 2, and 70000 bytes give i
			// = 4.
			Len = Data.Length;
			if ( Len <= 127 )
				i = 1;
			else
			{
				i = 1;
				while ( Len > 0 )
				{
					Len = (Len >> 8);
					i = (i + 1);
				}
			}
			if ( (1 + i) + Data.Length > Size )
			{
				Size = (1 + i) + Data.Length;
				Result = false;
			}
			else
			{
				Size = Data.Length + i + 1;
				if ( (Buffer == null ? 0 : Buffer.Length) != Size )
					Buffer = new byte[Size];
				Buffer[0] = this.FTagId;
				if ( i == 1 )
					Buffer[1] = (byte)Data.Length;
				else
				{
					// Long form is 0x80 plus the number of length bytes, followed by those bytes
					// big-endian. With i = 2 and 200 bytes, Buffer[1] = 0x81 and Buffer[2] = 200
					// >> 0 = 0xC8.
					Buffer[1] = (byte)(128 + (i - 1));
					
					O = i;
					P = 2;
					if ( P <= O )
					{
						O = (O + 1);
						do 
						{
							Buffer[P] = (byte)((Data.Length >> ((i - P) * 8)) & 0xFF);
							P++;
						}
						while ( P != O );
					}
				}
				SBUtils.__Global.Move(Data, 0, Buffer, i + 1, Data.Length);
				Result = true;
			}
			return Result;
		}
		
		public override bool LoadFromStream(System.IO.Stream Stream, [System.Runtime.InteropServices.DefaultParameterValue(0)] long Count)
		{
			bool Result = false;
			return Result;
		}
		
		/// <summary>
		/// Produces the same layout as SaveToBuffer but copies content in 32768-byte chunks.
		/// ComposeHeader supplies the definite-length header.
		/// </summary>
		public override void  SaveToStream(System.IO.Stream Stream)
		{
			long Len = FDataSource.Size;
			long Read;
			byte[] buffer = default(byte[]);
			long Pos = 0;
			
			if ( FWriteHeader )
			{
				if ( FUndefSize )
				{
					SBUtils.__Global.SetLength(ref buffer, 2);
					buffer[0] = this.TagId;
					buffer[1] = 128;
				}
				else
					buffer = ComposeHeader(Len);
				Stream.Write(buffer, 0, buffer.Length);
			}
			
			buffer = null;
			SBUtils.__Global.SetLength(ref buffer, 32768);
			while ( Pos < Len )
			{
				// Each read asks for at most the remaining bytes, and Pos advances by the count
				// actually returned.
				Read = FDataSource.Read(buffer, 0, (int) SBUtils.__Global.Min(32768, Len - Pos), Pos);
				Stream.Write(buffer, 0, (int) Read);
				Pos = Pos + Read;
			}
			
			// The end-of-contents pair is written only when the indefinite header was written
			// above.
			if ( FWriteHeader && FUndefSize )
			{
				SBUtils.__Global.SetLength(ref buffer, 2);
				buffer[0] = 0;
				buffer[1] = 0;
				Stream.Write(buffer, 0, 2);
			}
		}
		
		public byte[] Content
		{
			get
			{
				return GetContent();
			}
			set
			{
				SetContent(value);
			}
			
		}
		
		public TElASN1DataSource DataSource
		{
			get
			{
				return FDataSource;
			}
			
		}
	}
}
