/*
 * Holds the extensions of an X.509 CRL: four predefined ones, each with its own object and a bit
 * in FIncluded (1 authority key identifier, 2 issuer alternative name, 4 CRL number, 8 delta CRL
 * indicator), and a list of other extensions. LoadFromTag walks an ASN.1 extension list and hands
 * each OID, criticality flag and value to AddExtension, which puts it in the matching predefined
 * slot or appends it to the other list. SaveToTag writes a SEQUENCE holding each predefined
 * extension whose bit is set, followed by the other extensions in list order.
 */
namespace SBCRL
{
	using System.Collections;
	using System.ComponentModel;
	using System.Runtime.CompilerServices;
	using System.Runtime.InteropServices;
	
	using SBUtils;
	using SBASN1Tree;
	using SBX509Ext;

	[StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
	public class TElCRLExtensions : TSBDisposableBase
	{
		internal TElAuthorityKeyIdentifierCRLExtension FAuthorityKeyIdentifier;
		internal TElAlternativeNameExtension FIssuerAlternativeName;
		internal TElCRLNumberCRLExtension FCRLNumber;
		internal TElDeltaCRLIndicatorCRLExtension FDeltaCRLIndicator;
		internal ArrayList FOtherExtensions;
		/// <summary>
		/// Bit mask choosing which predefined extensions SaveToTag writes; it starts at 0, so a new
		/// instance writes only the other extensions.
		/// </summary>
		internal int FIncluded;

		internal int GetOtherCount()
		{
			return FOtherExtensions.Count;
		}

		/// <summary>
		/// Grows the list with empty TElCustomExtension objects, or trims it from the end, until
		/// Count equals Value. Example: Count 5 and Value 2 give RemoveRange(2, 3), which keeps
		/// entries 0 and 1. A negative Value skips the loop and reaches RemoveRange with a negative
		/// index, which ArrayList rejects with ArgumentOutOfRangeException.
		/// </summary>
		internal void SetOtherCount(int Value)
		{
			while (true)
			{
				if (FOtherExtensions.Count >= Value)
					break;
				FOtherExtensions.Add(new TElCustomExtension());
			}

			if (FOtherExtensions.Count > Value)
				FOtherExtensions.RemoveRange(Value, FOtherExtensions.Count - Value);
		}

		internal void ClearList()
		{
			FOtherExtensions.Clear();
		}

		/// <summary>
		/// Expects a [0] tag holding one SEQUENCE of extensions, each a SEQUENCE of OID, optional
		/// BOOLEAN and OCTET STRING; returns 0 on success and 8705 at the first element that breaks
		/// this shape. Extensions read before that point stay added, and nothing is cleared first,
		/// so loading twice appends the other extensions again.
		/// </summary>
		internal int LoadFromTag(TElASN1ConstrainedTag Tag)
		{
			int i;
			int j;
			TElASN1ConstrainedTag C;
			byte[] OID;
			bool Critical;
			int Result = 8705;
			if (Tag.TagId != 160)
				return Result;
			if (Tag.Count != 1)
				return Result;
			Tag = Tag.GetField(0) as TElASN1ConstrainedTag;
			for (i = 0; i <= Tag.Count - 1; i++)
			{
				if (!Tag.GetField(i).IsConstrained || Tag.GetField(i).TagId != 48)
					return Result;
				C = Tag.GetField(i) as TElASN1ConstrainedTag;
				if (C.Count < 2)
					return Result;
				if (C.GetField(0).IsConstrained || C.GetField(0).TagId != 6)
					return Result;
				OID = (C.GetField(0) as TElASN1SimpleTag).Content;
				// With three elements the middle one must be the BOOLEAN; any other count of at
				// least two takes the value from index 1. Critical is true when the first content
				// byte is nonzero, so an empty BOOLEAN reads as false.
				if (C.Count == 3)
				{
					if (C.GetField(1).IsConstrained || C.GetField(1).TagId != 1)
						return Result;
					Critical = (C.GetField(1) as TElASN1SimpleTag).Content != null && (C.GetField(1) as TElASN1SimpleTag).Content.Length != 0 && (C.GetField(1) as TElASN1SimpleTag).Content[0] != 0;
					j = 2;
				}
				else
				{
					Critical = false;
					j = 1;
				}

				if (C.GetField(j).IsConstrained || C.GetField(j).TagId != 4)
					return Result;
				AddExtension(OID, Critical, (C.GetField(j) as TElASN1SimpleTag).Content);
			}

			return 0;
		}
		
		/// <summary>
		/// Writes only the inner SEQUENCE into Tag; LoadFromTag expects a [0] wrapper around it,
		/// but none is produced here. Each bit is tested on its own, so Included = 5 writes the
		/// authority key identifier and the CRL number.
		/// </summary>
		internal void SaveToTag(TElASN1ConstrainedTag Tag)
		{
			TElASN1ConstrainedTag Field;
			int i;
			Tag.TagId = 48;
			if ((1 & FIncluded) == 1)
			{
				Field = Tag.GetField(Tag.AddField(true)) as TElASN1ConstrainedTag;
				FAuthorityKeyIdentifier.SaveToTag(Field);
			}

			if ((2 & FIncluded) == 2)
			{
				Field = Tag.GetField(Tag.AddField(true)) as TElASN1ConstrainedTag;
				// Assigned on every save, so the written extension carries the issuer alternative
				// name OID whatever the object held before.
				FIssuerAlternativeName.OID = __Global.SB_OID_EXT_ISSUERALTERNATIVENAME;
				FIssuerAlternativeName.SaveToTag(Field);
			}

			if ((4 & FIncluded) == 4)
			{
				Field = Tag.GetField(Tag.AddField(true)) as TElASN1ConstrainedTag;
				FCRLNumber.SaveToTag(Field);
			}

			if ((8 & FIncluded) == 8)
			{
				Field = Tag.GetField(Tag.AddField(true)) as TElASN1ConstrainedTag;
				FDeltaCRLIndicator.SaveToTag(Field);
			}

			for (i = 0; i <= OtherCount - 1; i++)
			{
				Field = Tag.GetField(Tag.AddField(true)) as TElASN1ConstrainedTag;
				this[i].SaveToTag(Field);
			}
		}

		/// <summary>
		/// A known OID replaces its predefined object with a new one and sets its bit, so for
		/// duplicates only the last one is kept; unknown OIDs are appended, duplicates included.
		/// The result is always 0.
		/// </summary>
		internal int AddExtension(byte[] OID, bool Critical, byte[] Value)
		{
			TElCustomExtension Extension;
			if (SBUtils.__Global.CompareContent(OID, __Global.SB_OID_EXT_AUTHORITYKEYIDENTIFIER))
			{
				FAuthorityKeyIdentifier = new TElAuthorityKeyIdentifierCRLExtension();
				FIncluded |= 1;
				Extension = FAuthorityKeyIdentifier;
			}
			else if (SBUtils.__Global.CompareContent(OID, __Global.SB_OID_EXT_ISSUERALTERNATIVENAME))
			{
				FIssuerAlternativeName = new TElAlternativeNameExtension(true);
				FIncluded |= 2;
				Extension = FIssuerAlternativeName;
			}
			else if (SBUtils.__Global.CompareContent(OID, __Global.SB_OID_EXT_CRLNUMBER))
			{
				FCRLNumber = new TElCRLNumberCRLExtension();
				FIncluded |= 4;
				Extension = FCRLNumber;
			}
			else if (SBUtils.__Global.CompareContent(OID, __Global.SB_OID_EXT_DELTACRLINDICATOR))
			{
				FDeltaCRLIndicator = new TElDeltaCRLIndicatorCRLExtension();
				FIncluded |= 8;
				Extension = FDeltaCRLIndicator;
			}
			else
			{
				Extension = new TElCustomExtension();
				FOtherExtensions.Add(Extension);
			}

			Extension.OID = SBUtils.__Global.CloneBuffer(OID);
			Extension.Critical = Critical;
			Extension.Value = SBUtils.__Global.CloneBuffer(Value);
			return 0;
		}

		/// <summary>
		/// Provides access to the indexed list of other extensions.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public TElCustomExtension GetOther(int Index)
		{
			return FOtherExtensions[Index] as TElCustomExtension;
		}

		/// <summary>
		/// Guarded by IsDisposed; frees the other list and all four predefined objects, with
		/// base.Dispose in finally so it runs even if that cleanup throws.
		/// </summary>
		protected override void Dispose(bool Disposing)
		{
            if (!IsDisposed)
            {
				try
                {
                    if (Disposing)
                    {
                        ClearList();
                        object TempObject = FIssuerAlternativeName;
                        SBUtils.__Global.FreeAndNil(ref TempObject);
                        FIssuerAlternativeName = TempObject as TElAlternativeNameExtension;

                        TempObject = FAuthorityKeyIdentifier;
                        SBUtils.__Global.FreeAndNil(ref TempObject);
                        FAuthorityKeyIdentifier = TempObject as TElAuthorityKeyIdentifierCRLExtension;

                        TempObject = FCRLNumber;
                        SBUtils.__Global.FreeAndNil(ref TempObject);
                        FCRLNumber = TempObject as TElCRLNumberCRLExtension;

                        TempObject = FDeltaCRLIndicator;
                        SBUtils.__Global.FreeAndNil(ref TempObject);
                        FDeltaCRLIndicator = TempObject as TElDeltaCRLIndicatorCRLExtension;

                        TempObject = FOtherExtensions;
                        SBUtils.__Global.FreeAndNil(ref TempObject);
                        FOtherExtensions = TempObject as ArrayList;
                    }
				}
				finally {
					base.Dispose(Disposing);
				}
			}
		}

		/// <summary>
		/// All four predefined objects exist from the start, so their properties never return null
		/// before Dispose, even when their bit in Included is clear.
		/// </summary>
		public TElCRLExtensions()
		{
			FOtherExtensions = new ArrayList();
			FIssuerAlternativeName = new TElAlternativeNameExtension(true);
			FAuthorityKeyIdentifier = new TElAuthorityKeyIdentifierCRLExtension();
			FCRLNumber = new TElCRLNumberCRLExtension();
			FDeltaCRLIndicator = new TElDeltaCRLIndicatorCRLExtension();
		}

        /// <summary>
        /// Represents the Authority and Subject Key Identifier extension.
        /// </summary>
        public TElAuthorityKeyIdentifierCRLExtension AuthorityKeyIdentifier
		{
			get
			{
				return FAuthorityKeyIdentifier;
			}
		}

        /// <summary>
        /// Represents the Issuer Alternative Name extension.
        /// </summary>
        public TElAlternativeNameExtension IssuerAlternativeName
		{
			get
			{
				return FIssuerAlternativeName;
			}
		}

        /// <summary>
        /// Represents the CRL Number extension.
        /// </summary>
        public TElCRLNumberCRLExtension CRLNumber
		{
			get
			{
				return FCRLNumber;
			}
		}

        /// <summary>
        /// Represents the Delta CRL Indicator extension.
        /// </summary>
        public TElDeltaCRLIndicatorCRLExtension DeltaCRLIndicator
		{
			get
			{
				return FDeltaCRLIndicator;
			}
		}

        /// <summary>
        /// Provides access to the indexed list of other extensions.
        /// </summary>
        [IndexerName("OtherExtensions")]
        public TElCustomExtension this[int Index]
		{
			get
			{
				return GetOther(Index);
			}
		}

		/// <summary>
		/// Defines the number of entries in the OtherExtensions collection.
		/// </summary>
		public int OtherCount
		{
			get
			{
				return GetOtherCount();
			}
			set
			{
				SetOtherCount(value);
			}
		}

		/// <summary>
		///  Specifies which of the pre-defined extensions should be included in generated CRLs.
		/// </summary>
		public int Included
		{
			get
			{
				return FIncluded;
			}
			// Stored as given; bits are not checked against each other or against which objects
			// hold data.
			set
			{
				FIncluded = value;
			}
		}
	}
}
