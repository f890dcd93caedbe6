/*
 * Abstract base for nodes in the ASN.1 tree. It holds the identifier byte, the header switches and
 * the offset and size that the parser records. Subclasses supply the encoded length and the buffer
 * load and save. The stream helpers here build on that buffer protocol.
 */
namespace SBASN1Tree
{
	public abstract class TElASN1CustomTag : SBUtils.TSBDisposableBase
	{
		protected byte FTagId;
		/// <summary>
		/// When false, only the content is written and counted, which lets a node carry bytes that
		/// are already a full DER element.
		/// </summary>
		protected bool FWriteHeader = true;
		/// <summary>
		/// Set by the parser for a 0x80 length. Saving then writes tag, 0x80, the children and two
		/// zero bytes.
		/// </summary>
		protected bool FUndefSize;
		// Set by the parser: the position of the identifier byte in the array given to
		// LoadFromBuffer, and the length of the whole element.
		internal long FTagOffset;
		internal long FTagSize;
		
		protected abstract bool GetConstrained();
		
		protected internal abstract long GetEncodedLen();
		
		public abstract bool LoadFromBuffer(byte[] Buffer);
		
		public abstract bool SaveToBuffer(ref byte[] Buffer, ref int Size);
		
		public virtual bool LoadFromStream(System.IO.Stream Stream, long Count = 0)
		{
			// A Count of 0 means everything from the current position to the end of the stream.
			if ( Count == 0 )
				Count = Stream.Length - Stream.Position;
			byte[] Buffer = new byte[Count];
			Stream.ReadExactly(Buffer, 0, (int) Count);
			return LoadFromBuffer(Buffer);
		}
		
		public virtual void  SaveToStream(System.IO.Stream Stream)
		{
			byte[] Buffer = null;
			int Size = 0;
			// The first call starts with Size 0, which lets a TElASN1ConstrainedTag report its
			// needed size. The second call then writes into a buffer of that size.
			SaveToBuffer(ref Buffer, ref Size);
			SaveToBuffer(ref Buffer, ref Size);
			Stream.Write(Buffer, 0, Size);
		}
		
		/// <summary>
		/// Tag byte followed by the DER length octets of Len.
		/// </summary>
		protected byte[] ComposeHeader(long Len)
		{
			// WriteSize takes a uint, so the length is cast down and encoded in short form or as
			// up to four big-endian bytes.
			byte[] Size = SBASN1.__Global.WriteSize((uint) Len);
			byte[] Result = new byte[1 + Size.Length];
			Result[0] = FTagId;
			SBUtils.__Global.Move(Size, 0, Result, 1, Size.Length);
			return Result;
		}
		
		public bool CheckType(int TagId, bool Constrained)
		{
			// Compares the full identifier byte as well as whether the node is constructed, so
			// SEQUENCE needs 0x30 with Constrained true.
			return ( FTagId == TagId ) && ( IsConstrained == Constrained );
		}
		
		public byte TagId
		{
			get
			{
				return FTagId;
			}
			set
			{
				FTagId = value;
			}
		}
		
		public bool WriteHeader
		{
			get
			{
				return FWriteHeader;
			}
			set
			{
				FWriteHeader = value;
			}
		}
		
		public bool IsConstrained
		{
			get
			{
				return GetConstrained();
			}
		}
		
		public long TagOffset
		{
			get
			{
				return FTagOffset;
			}
		}
		
		public long TagSize
		{
			get
			{
				return FTagSize;
			}
		}
	}
}
