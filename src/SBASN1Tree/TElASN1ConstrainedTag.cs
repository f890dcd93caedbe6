/*
 * A constructed ASN.1 element that owns an ordered list of child tags. ParseContent fills that
 * list recursively from a byte range, making nested constructed tags for identifiers with bit 0x20
 * set and simple tags otherwise. It also records each child's offset and total size. Saving runs
 * the other way: GetEncodedLen sums the children so that SaveToBuffer can size its buffer before
 * copying each child's encoding after this tag's header.
 */
namespace SBASN1Tree
{
	using System.Collections.Generic;
	
	public class TElASN1ConstrainedTag : TElASN1CustomTag
	{
		/// <summary>
		/// Owned children: Clear and Dispose dispose each one.
		/// </summary>
		protected List<TElASN1CustomTag> FList = new List<TElASN1CustomTag>();
		
		protected override bool GetConstrained()
		{
			return true;
		}
		
		protected long GetContentLen()
		{
			long Result = 0;
			foreach (TElASN1CustomTag Tag in FList)
				Result += Tag.GetEncodedLen();
			return Result;
		}
		
		/// <summary>
		/// With the undefined-size form, 4 covers the two header bytes (tag, 0x80) and the two
		/// end-of-contents zeros. For 10 content bytes the definite form gives a 2-byte header, so
		/// 12 in all.
		/// </summary>
		protected internal override long GetEncodedLen()
		{
			long Len = GetContentLen();
			if ( ! FWriteHeader )
				return Len;
			if ( FUndefSize )
				return Len + 4;
			return ComposeHeader(Len).Length + Len;
		}
		
		/// <summary>
		/// Parses the elements from Pos up to End as children. With UntilEOC parsing stops after
		/// the 00 00 end-of-contents marker. Returns the position after the last byte read, or -1
		/// on malformed or truncated input.
		/// </summary>
		protected int ParseContent(byte[] Buffer, int Pos, int End, bool UntilEOC)
		{
			while ( Pos < End )
			{
				// Inside an indefinite-length element a zero identifier must be followed by a
				// second zero, and both bytes are consumed.
				if ( UntilEOC && ( Buffer[Pos] == 0 ) )
					return ( ( Pos + 1 < End ) && ( Buffer[Pos + 1] == 0 ) ) ? Pos + 2 : -1;
				int Start = Pos;
				byte Id = Buffer[Pos++];
				// High tag numbers (multi-byte identifiers) are not supported.
				if ( ( ( Id & 0x1F ) == 0x1F ) || ( Pos >= End ) )
					return -1;
				// A length byte below 0x80 is the length itself. 0x80 marks an indefinite length,
				// which only a constructed element may carry. Above 0x80 the low bits count the
				// length bytes that follow.
				int L = Buffer[Pos++];
				long Len = L;
				bool Undef = ( L == 0x80 );
				if ( Undef && ( ( Id & 0x20 ) == 0 ) )
					return -1;
				if ( L > 0x80 )
				{
					L -= 0x80;
					if ( ( L > 4 ) || ( L > End - Pos ) )
						return -1;
					// Big-endian accumulation, so 82 01 00 gives L = 2 and then Len = 256.
					for (Len = 0; L > 0; L--)
						Len = ( Len << 8 ) | Buffer[Pos++];
				}
				if ( ! Undef && ( Len > End - Pos ) )
					return -1;
				TElASN1CustomTag Child;
				if ( ( Id & 0x20 ) != 0 )
				{
					TElASN1ConstrainedTag Tag = new TElASN1ConstrainedTag();
					Tag.FUndefSize = Undef;
					// An indefinite child may scan to the parent's End and returns the position
					// just past its end-of-contents marker.
					Pos = Tag.ParseContent(Buffer, Pos, Undef ? End : Pos + (int) Len, Undef);
					if ( Pos < 0 )
					{
						Tag.Dispose();
						return -1;
					}
					Child = Tag;
				}
				else
				{
					TElASN1SimpleTag Tag = new TElASN1SimpleTag();
					byte[] Data = new byte[Len];
					SBUtils.__Global.Move(Buffer, Pos, Data, 0, (int) Len);
					Tag.Content = Data;
					Pos += (int) Len;
					Child = Tag;
				}
				Child.TagId = Id;
				Child.FTagOffset = Start;
				// The size spans from the identifier byte through the content, including any
				// end-of-contents marker.
				Child.FTagSize = Pos - Start;
				FList.Add(Child);
			}
			// Running out of bytes while still expecting an end-of-contents marker is treated as
			// malformed.
			return UntilEOC ? -1 : Pos;
		}
		
		protected void  Clear()
		{
			foreach (TElASN1CustomTag Tag in FList)
				Tag.Dispose();
			FList.Clear();
		}
		
		protected override void  Dispose(bool Disposing)
		{
			if ( ! IsDisposed )
			{
				try
				{
					if ( Disposing )
						Clear();
				}
				finally
				{
					base.Dispose(Disposing);
				}
			}
		}
		
		public TElASN1ConstrainedTag() : base()
		{
		}
		
		public int AddField(bool Constrained)
		{
			if ( Constrained )
				FList.Add(new TElASN1ConstrainedTag());
			else
				FList.Add(new TElASN1SimpleTag());
			return FList.Count - 1;
		}
		
		/// <summary>
		/// Out-of-range indexes give null instead of throwing.
		/// </summary>
		public TElASN1CustomTag GetField(int Index)
		{
			if ( ( Index < 0 ) || ( Index >= FList.Count ) )
				return null;
			return FList[Index];
		}
		
		public override bool LoadFromBuffer(byte[] Buffer)
		{
			// A null Buffer becomes Size 0, which the check below rejects before Buffer.Length is
			// read.
			return LoadFromBuffer(Buffer, 0, Buffer == null ? 0 : Buffer.Length);
		}
		
		/// <summary>
		/// Loads the elements found in Buffer[Start..Start+Size) as the children of this tag.
		/// </summary>
		public bool LoadFromBuffer(byte[] Buffer, int Start, int Size)
		{
			// Old children are dropped first, and again on a parse failure, so a failed load
			// leaves this tag empty.
			Clear();
			if ( ( Size <= 0 ) || ( Start < 0 ) || ( Start + Size > Buffer.Length ) )
				return false;
			if ( ParseContent(Buffer, Start, Start + Size, false) < 0 )
			{
				Clear();
				return false;
			}
			return true;
		}
		
		/// <summary>
		/// Size works as a two-step protocol: if it is too small the needed size is stored and
		/// false returned, so a caller can call once with 0 and then again.
		/// </summary>
		public override bool SaveToBuffer(ref byte[] Buffer, ref int Size)
		{
			int Need = (int) GetEncodedLen();
			if ( Size < Need )
			{
				Size = Need;
				return false;
			}
			Size = Need;
			// The buffer is replaced whenever its length differs from the exact size.
			if ( (Buffer == null ? 0 : Buffer.Length) != Size )
				Buffer = new byte[Size];
			int Pos = 0;
			if ( FWriteHeader )
			{
				byte[] Header;
				if ( FUndefSize )
					Header = new byte[] { FTagId, 128 };
				else
					Header = ComposeHeader(GetContentLen());
				SBUtils.__Global.Move(Header, 0, Buffer, 0, Header.Length);
				Pos = Header.Length;
			}
			byte[] Child = null;
			foreach (TElASN1CustomTag Tag in FList)
			{
				int ChildSize = (int) Tag.GetEncodedLen();
				// Every child is encoded into the same scratch array and copied out at Pos before
				// the next child reuses it.
				Tag.SaveToBuffer(ref Child, ref ChildSize);
				SBUtils.__Global.Move(Child, 0, Buffer, Pos, ChildSize);
				Pos += ChildSize;
			}
			// The end-of-contents marker is already zero in the fresh buffer, but a reused
			// buffer may hold old bytes there.
			if ( FWriteHeader && FUndefSize )
			{
				Buffer[Pos] = 0;
				Buffer[Pos + 1] = 0;
			}
			return true;
		}
		
		public int Count
		{
			get
			{
				return FList.Count;
			}
		}
	}
}
