/*
 * Holds the revocation references property as a list of TElCMSRevocationRef objects and converts
 * it to and from its encoded value, a SEQUENCE with one element per reference. Add, Remove and
 * Clear set FRecalculateValue, and GetValue then re-encodes the entire list. SetValue parses the
 * bytes into a new list and clears the flag, so later reads return the stored bytes. Entries
 * returned by the indexer are the live objects, so editing one in place does not change the flag.
 */
namespace SBCMS
{
	[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto, CharSet = System.Runtime.InteropServices.CharSet.Auto)]
	public class TElCMSRevocationRefs : TElCMSProperty
	{
		protected internal System.Collections.ArrayList FList;

		protected internal override byte[] GetObjectID()
		{
			return SBConstants.__Global.SB_OID_REVOCATION_REFS;
		}

		protected internal override byte[] GetValue()
		{
			SBASN1Tree.TElASN1ConstrainedTag tag, child;
			int i, size;
			byte[] Result = default(byte[]);
			if (FRecalculateValue)
			{
				tag = new SBASN1Tree.TElASN1ConstrainedTag();
				try
				{
					tag.TagId = 0x30;
					// Stop starts as the last index, so the loop runs only for a non-empty list.
					// After Stop++ the loop ends when i reaches the count. With 2 references, Stop
					// becomes 2 and entries 0 and 1 are saved.
					int Stop = RefCount - 1;
					i = 0;
					if (i <= Stop)
					{
						Stop++;
						do
						{
							child = tag.GetField(tag.AddField(true)) as SBASN1Tree.TElASN1ConstrainedTag;
							this[i].SaveToTag(child);
							i++;
						} while (!(i == Stop));
					}

					size = 0;
					// The first call measures the encoding. After the resize, the second call
					// writes it.
					tag.SaveToBuffer(ref Result, ref size);
					SBUtils.__Global.SetLength(ref Result, size);
					tag.SaveToBuffer(ref Result, ref size);
					// Trims the buffer to the length actually written.
					SBUtils.__Global.SetLength(ref Result, size);
				}
				finally
				{
					object TempObject = tag;
					SBUtils.__Global.FreeAndNil(ref TempObject);
					tag = TempObject as SBASN1Tree.TElASN1ConstrainedTag;
				}

				// The flag is not cleared here, so every call re-encodes the list until SetValue
				// runs.
				FValue = SBUtils.__Global.CloneBuffer(Result);

			}
			else
				Result = SBUtils.__Global.CloneBuffer(FValue);
			return Result;
		}

		// Sets the extension property value as a byte array.

		protected internal override void SetValue(byte[] Value)
		{
			// Clear empties the list and sets the flag. The flag is cleared again only if parsing
			// succeeds.
			Clear();

			// The raw bytes are stored before parsing, so they remain in FValue even if parsing
			// throws.
			base.SetValue(Value);

			SBASN1Tree.TElASN1ConstrainedTag tag = new SBASN1Tree.TElASN1ConstrainedTag();
			try
			{
				if (!tag.LoadFromBuffer(Value))
					throw new EElCMSError("Invalid revocation references");
				// The buffer must decode to exactly one top-level SEQUENCE. Zero or several
				// top-level elements are rejected.
				if (tag.Count == 1 ? !tag.GetField(0).CheckType(0x30, true) : true)
					throw new EElCMSError("Invalid revocation references");
				SBASN1Tree.TElASN1ConstrainedTag seq = tag.GetField(0) as SBASN1Tree.TElASN1ConstrainedTag;
				int i, index;
				int Stop = seq.Count - 1;
				i = 0;
				if (i <= Stop)
				{
					Stop++;
					do
					{
						// Primitive elements inside the sequence are skipped rather than rejected.
						if (seq.GetField(i).IsConstrained)
						{
							// Add sets the flag again. The assignment after the loop clears it
							// once all entries are loaded.
							index = Add();
							this[index].LoadFromTag(seq.GetField(i) as SBASN1Tree.TElASN1ConstrainedTag);
						}

						i++;
					} while (!(i == Stop));
				}
			}
			finally
			{
				object TempObject = tag;
				SBUtils.__Global.FreeAndNil(ref TempObject);
				tag = TempObject as SBASN1Tree.TElASN1ConstrainedTag;
			}

			FRecalculateValue = false;
		}

		protected internal int GetRefCount()
		{
			return FList.Count;
		}

		protected override void Dispose(bool Disposing)
		{
			if (!IsDisposed)
			{
				try
				{
					if (Disposing)
					{
						// The entries are released through Clear before the list itself is freed.
						Clear();
						object TempObject = FList;
						SBUtils.__Global.FreeAndNil(ref TempObject);
						FList = TempObject as System.Collections.ArrayList;
					}
				}
				finally
				{
					base.Dispose(Disposing);
				}
			}
		}

		[System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
		public TElCMSRevocationRef GetRevocationRef(int Index)
		{
			// The cast with as yields null for an item that is not a reference. An out-of-range
			// index throws from the ArrayList.
			return FList[Index] as TElCMSRevocationRef;
		}

		public TElCMSRevocationRefs() : base()
		{
			FList = new System.Collections.ArrayList();
		}

		// Adds a revocation reference to the CMS reference collection.

		public int Add()
		{
			int Result = FList.Add(new TElCMSRevocationRef());
			FRecalculateValue = true;
			return Result;
		}

		// Removes a revocation reference from the collection.

		public void Remove(int Index)
		{
			FList.RemoveAt(Index);
			FRecalculateValue = true;
		}

		// Clears the revocation reference collection.

		public void Clear()
		{
			FList.Clear();
			FRecalculateValue = true;
		}
		/// <summary>
		/// Exposes the indexer to other .NET languages under the name Refs.
		/// </summary>
		[System.Runtime.CompilerServices.IndexerName("Refs")]

		// Returns a revocation reference by a zero-based index.

		public TElCMSRevocationRef this[int Index]
		{
			get
			{
				return GetRevocationRef(Index);
			}
		}

		public int RefCount
		{
			get
			{
				return GetRefCount();
			}
		}
	}
}
