/*
 * Holds a CMS revocation-values attribute: lists of CRLs and OCSP responses plus an optional
 * other-type/value pair, kept in step with a DER encoding. GetValue builds a SEQUENCE from the
 * lists, with optional [0] CRL, [1] OCSP and [2] other-value parts, and caches it in FValue;
 * SetValue parses an encoding back into the lists. Every mutator sets FRecalculateValue, so the
 * next GetValue re-encodes, while a SetValue that runs to its end clears the flag so GetValue
 * returns the cached bytes instead. CRL and OCSP objects are created by AddCRL and AddOCSPResponse
 * and stay in the two ArrayLists until removed or cleared.
 */
namespace SBCMS
{
    using System.Collections;
    using System.ComponentModel;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;

    using SBASN1Tree;
    using SBCRL;
    using SBOCSPClient;

	[StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
	public class TElCMSRevocationValues : TElCMSProperty
	{
        /// <summary>
        /// Content octets of the OBJECT IDENTIFIER naming the other revocation type; when null or
        /// empty, GetValue writes no [2] part.
        /// </summary>
        protected internal byte[] FOtherRevType;
        /// <summary>
        /// Full DER element for the other revocation values; GetValue embeds it with no header
        /// added, so it must already carry its own tag and length.
        /// </summary>
        protected internal byte[] FOtherRevValues;
        /// <summary>
        /// TElCertificateRevocationList objects, encoded in list order; the other members use this
        /// list without null checks.
        /// </summary>
        protected internal ArrayList FCRLs;
        /// <summary>
        /// TElOCSPResponse objects, encoded in list order after the CRLs.
        /// </summary>
        protected internal ArrayList FOCSPResponses;





        protected internal override byte[] GetObjectID()
        {
            return SBConstants.__Global.SB_OID_REVOCATION_VALUES;
        }


        protected internal int GetCRLCount()
        {
            return FCRLs.Count;
        }

        protected internal int GetOCSPResponseCount()
        {
            return FOCSPResponses.Count;
        }


        /// <summary>
        /// Re-encodes only when FRecalculateValue is set; otherwise it returns FValue through
        /// CloneBuffer. Each part is emitted only when it has content, so with no CRLs, no
        /// responses and no other type the result is an empty SEQUENCE.
        /// </summary>
        protected internal override byte[] GetValue()
        {
            TElASN1ConstrainedTag Wrapper, Tag1, Tag2;
            TElASN1SimpleTag Element;
            int i;
            byte[] ElValue = null;
            int S;
            if (FRecalculateValue)
            {
                Wrapper = new TElASN1ConstrainedTag();
                try
                {
                    // 48 is the universal SEQUENCE tag with the constructed bit set; 160, 161 and
                    // 162 below are the context-specific constructed tags [0], [1] and [2].
                    Wrapper.TagId = 48;
                    if (GetCRLCount() > 0)
                    {
                        Tag1 = Wrapper.GetField(Wrapper.AddField(true)) as TElASN1ConstrainedTag;
                        Tag1.TagId = 160;
                        Tag2 = Tag1.GetField(Tag1.AddField(true)) as TElASN1ConstrainedTag;
                        Tag2.TagId = 48;
                        for (i = 0; i < GetCRLCount(); i++)
                        {
                            // Each CRL is stored with WriteHeader off, so its own complete
                            // encoding goes into the SEQUENCE OF as it is rather than being
                            // wrapped in another tag.
                            Element = Tag2.GetField(Tag2.AddField(false)) as TElASN1SimpleTag;
                            Element.WriteHeader = false;
                            // Two-pass save: the first call, with S at zero, leaves the needed
                            // length in S; the buffer is sized to that, and the second call writes
                            // the encoding.
                            S = 0;
                            GetCRL(i).SaveToBuffer(ref ElValue, ref S);
                            SBUtils.__Global.SetLength(ref ElValue, S);
                            GetCRL(i).SaveToBuffer(ref ElValue, ref S);
                            SBUtils.__Global.SetLength(ref ElValue, S);
                            Element.Content = ElValue;
                        }
                    }

                    if (GetOCSPResponseCount() > 0)
                    {
                        Tag1 = Wrapper.GetField(Wrapper.AddField(true)) as TElASN1ConstrainedTag;
                        Tag1.TagId = 161;
                        Tag2 = Tag1.GetField(Tag1.AddField(true)) as TElASN1ConstrainedTag;
                        Tag2.TagId = 48;
                        for (i = 0; i < GetOCSPResponseCount(); i++)
                        {
                            // OCSP responses use the same headerless element and two-pass sizing
                            // as the CRLs above.
                            Element = Tag2.GetField(Tag2.AddField(false)) as TElASN1SimpleTag;
                            Element.WriteHeader = false;
                            S = 0;
                            GetOCSPResponse(i).Save(ref ElValue, 0, ref S);
                            SBUtils.__Global.SetLength(ref ElValue, S);
                            GetOCSPResponse(i).Save(ref ElValue, 0, ref S);
                            SBUtils.__Global.SetLength(ref ElValue, S);
                            Element.Content = ElValue;
                        }
                    }

                    // The [2] part is a SEQUENCE of the type OID (tag 6) followed by the raw
                    // FOtherRevValues bytes; it is skipped unless a type is set.
                    if ((FOtherRevType!=null?FOtherRevType.Length:0) > 0)
                    {
                        Tag1 = Wrapper.GetField(Wrapper.AddField(true)) as TElASN1ConstrainedTag;
                        Tag1.TagId = 162;
                        Tag2 = Tag1.GetField(Tag1.AddField(true)) as TElASN1ConstrainedTag;
                        Tag2.TagId = 48;
                        Element = Tag2.GetField(Tag2.AddField(false)) as TElASN1SimpleTag;
                        Element.TagId = 6;
                        Element.Content = FOtherRevType;
                        Element = Tag2.GetField(Tag2.AddField(false)) as TElASN1SimpleTag;
                        Element.WriteHeader = false;
                        Element.Content = FOtherRevValues;
                    }

                    // The whole wrapper is serialized with the same two-pass sizing.
                    S = 0;
                    Wrapper.SaveToBuffer(ref ElValue, ref S);
                    SBUtils.__Global.SetLength(ref ElValue, S);
                    Wrapper.SaveToBuffer(ref ElValue, ref S);
                    SBUtils.__Global.SetLength(ref ElValue, S);
                }
                finally
                {
					object TempObject = Wrapper;
                    SBUtils.__Global.FreeAndNil(ref TempObject);
					Wrapper = TempObject as TElASN1ConstrainedTag;
                }

                // GetValue never clears FRecalculateValue, so once set, each later call re-encodes
                // until a SetValue completes.
                FValue = SBUtils.__Global.CloneBuffer(ElValue);
            }
            else
                ElValue = SBUtils.__Global.CloneBuffer(FValue);

            return ElValue;
        }

        /// <summary>
        /// Replaces all content with what is parsed from Value. The outer element must be exactly
        /// one SEQUENCE, otherwise EElCMSError is thrown; inside it the optional parts are tried
        /// strictly in the order [0], [1], [2], each at most once. A part out of that order is
        /// ignored: for [1] then [0], the [0] test at index 0 fails, [1] is read and the index
        /// moves to 1, and the [2] test then fails on the [0] part, so the CRLs are dropped.
        /// </summary>
        protected internal override void SetValue(byte[] Value)
        {
            TElASN1ConstrainedTag Wrapper = default(TElASN1ConstrainedTag), Tag = default(TElASN1ConstrainedTag), Tag1 = default(TElASN1ConstrainedTag);
            int i = 0, S = 0, I = 0;
            byte[] Buffer = null;
            // Existing lists and the other-revocation pair are dropped before parsing, so nothing
            // from earlier content survives.
            Clear();
            FOtherRevType = null;
            FOtherRevValues = null;
            base.SetValue(Value);
            
            Wrapper = new TElASN1ConstrainedTag();
            try
            {
                if (!Wrapper.LoadFromBuffer(Value))
                    throw new EElCMSError("Invalid revocation values");

                if (Wrapper.Count != 1 || !Wrapper.GetField(0).CheckType(48, true))
                    throw new EElCMSError("Invalid revocation values");

                Tag = Wrapper.GetField(0) as TElASN1ConstrainedTag;
                i = 0;

                // An empty inner SEQUENCE returns here. Returning inside try still runs the
                // finally block but skips the final FRecalculateValue = false, so the flag keeps
                // the true that Clear gave it and the next GetValue rebuilds from the lists.
                if (i >= Tag.Count)
                    return;

                if (Tag.GetField(i).CheckType(160, true))
                {
                    Tag1 = Tag.GetField(i) as TElASN1ConstrainedTag;
                    // A [0] part that does not hold exactly one SEQUENCE is passed over without
                    // error but still counts as consumed.
                    if (Tag1.Count == 1 && Tag1.GetField(0).CheckType(48, true))
                    {
                        Tag1 = Tag1.GetField(0) as TElASN1ConstrainedTag;
                        for (I = 0; I <= Tag1.Count - 1; I++)
                        {
                            S = 0;
                            // Each CRL element is re-encoded into Buffer with the two-pass sizing,
                            // giving the bytes that LoadFromBuffer parses.
                            Tag1.GetField(I).SaveToBuffer(ref Buffer, ref S);
                            SBUtils.__Global.SetLength(ref Buffer, S);

                            Tag1.GetField(I).SaveToBuffer(ref Buffer, ref S);
                            SBUtils.__Global.SetLength(ref Buffer, S);

                            // The CRL is added first and then loaded; a nonzero result or an
                            // exception removes it again, so unreadable CRLs are dropped silently
                            // and the rest keep their order.
                            int Index = AddCRL();
							bool Failed;
                            try
                            {
                                Failed = this[Index].LoadFromBuffer(Buffer) != 0;
                            }
                            catch
                            {
                                Failed = true;
                            }
                            if (Failed)
                                RemoveCRL(Index);
                        }
                    }
                    i++;
                }

                if (i >= Tag.Count)
                    return;

                if (Tag.GetField(i).CheckType(161, true))
                {
                    Tag1 = Tag.GetField(i) as TElASN1ConstrainedTag;
                    if (Tag1.Count == 1 && Tag1.GetField(0).CheckType(48, true))
                    {
                        Tag1 = Tag1.GetField(0) as TElASN1ConstrainedTag;
                        for (I = 0; I <= Tag1.Count - 1; I++)
                        {
                            S = 0;
                            Tag1.GetField(I).SaveToBuffer(ref Buffer, ref S);
                            SBUtils.__Global.SetLength(ref Buffer, S);

                            Tag1.GetField(I).SaveToBuffer(ref Buffer, ref S);
                            SBUtils.__Global.SetLength(ref Buffer, S);

                            // OCSP responses follow the same add-then-load pattern, but an entry
                            // is dropped only when Load throws.
                            int Index = AddOCSPResponse();
                            try
                            {
                                // S still holds the encoded length from the second save, so
                                // exactly those bytes are loaded.
                                get_OCSPResponses(Index).Load(Buffer, 0, S);
                            }
                            catch
                            {
                                RemoveOCSPResponse(Index);
                            }
                        }
                    }
                    i++;
                }

                if (i >= Tag.Count)
                    return;

                if (Tag.GetField(i).CheckType(162, true))
                {
                    Tag1 = Tag.GetField(i) as TElASN1ConstrainedTag;
                    if (Tag1.Count == 1 && Tag1.GetField(0).CheckType(48, true))
                    {
                        Tag1 = Tag1.GetField(0) as TElASN1ConstrainedTag;
                        // Taken only when the SEQUENCE has exactly two elements and the first is a
                        // primitive OID; the second element is kept whole, header included, as
                        // FOtherRevValues.
                        if (Tag1.Count == 2 && Tag1.GetField(0).CheckType(6, false))
                        {
                            FOtherRevType = (Tag1.GetField(0) as TElASN1SimpleTag).Content;
                            S = 0;
                            Tag1.GetField(1).SaveToBuffer(ref Buffer, ref S);
                            SBUtils.__Global.SetLength(ref Buffer, S);

                            Tag1.GetField(1).SaveToBuffer(ref Buffer, ref S);
                            SBUtils.__Global.SetLength(ref Buffer, S);
                            FOtherRevValues = Buffer;
                        }
                    }
                }
            }
            finally
            {
                object TempObject = Wrapper;
                SBUtils.__Global.FreeAndNil(ref TempObject);
                Wrapper = TempObject as TElASN1ConstrainedTag;
            }
            // Marks the lists as matching the parsed value, so GetValue takes its else branch.
            FRecalculateValue = false;
        }

        /// <summary>
        /// Sets the flag so the next GetValue writes the new type.
        /// </summary>
        protected internal void SetOtherRevType(byte[] Value)
        {
            FOtherRevType = SBUtils.__Global.CloneBuffer(Value);
            FRecalculateValue = true;
        }

        protected internal void SetOtherRevValues(byte[] Value)
        {
            FOtherRevValues = SBUtils.__Global.CloneBuffer(Value);
            FRecalculateValue = true;
        }
			

		/// <summary>
		/// Runs once, guarded by IsDisposed; the lists are cleared before being freed, and
		/// base.Dispose sits in finally so it runs even if that cleanup throws.
		/// </summary>
		protected override void Dispose(bool Disposing)
		{
            if (!IsDisposed)
            {
                try
                {
                    if (Disposing)
                    {
                        ClearCRLs();
                        ClearOCSPResponses();
                        object TempObject = FCRLs;
                        SBUtils.__Global.FreeAndNil(ref TempObject);
                        FCRLs = TempObject as ArrayList;

                        TempObject = FOCSPResponses;
                        SBUtils.__Global.FreeAndNil(ref TempObject);
                        FOCSPResponses = TempObject as ArrayList;
                    }
                }
                finally {
                    base.Dispose(Disposing);
				}
            }
		}

        /// <summary>
        /// Provides access to the indexed list of CRLs.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public TElCertificateRevocationList GetCRL(int Index)
        {
            return FCRLs[Index] as TElCertificateRevocationList;
        }

        /// <summary>
        /// Provides access to the indexed list of OCSP responses.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public TElOCSPResponse GetOCSPResponse(int Index)
        {
            return FOCSPResponses[Index] as TElOCSPResponse;
        }

        public TElCMSRevocationValues()
        {
            FCRLs = new ArrayList();
            FOCSPResponses = new ArrayList();
        }

        /// <summary>
        /// Adds a CRL to the list of CRLs specified in the current CMS message.
        /// </summary>
        public int AddCRL()
        {
            int Result;

            // Appends an empty CRL and returns its index; callers fill it through the CRLs
            // indexer, as SetValue does.
            Result = FCRLs.Add(new TElCertificateRevocationList(null));
            FRecalculateValue = true;

            return Result;
        }

        /// <summary>
        /// Adds an OCSP response to the list of OCSP responses specified in the current CMS message.
        /// </summary>
        public int AddOCSPResponse()
        {
            int Result;

            // Appends an empty OCSP response; the returned index is what get_OCSPResponses takes.
            Result = FOCSPResponses.Add(new TElOCSPResponse());

            FRecalculateValue = true;

            return Result;
        }

        /// <summary>
        /// Removes a CRL from the list of CRLs specified in the current CMS message
        /// </summary>
        public void RemoveCRL(int Index)
        {
            // RemoveAt shifts later entries down by one, so indexes held for them become stale; an
            // index outside 0..Count-1 throws ArgumentOutOfRangeException.
            FCRLs.RemoveAt(Index);
            FRecalculateValue = true;
        }

        /// <summary>
        /// Removes an OCSP Response from the list of OCSP responses specified in the current CMS message
        /// </summary>
        public void RemoveOCSPResponse(int Index)
        {
            FOCSPResponses.RemoveAt(Index);
            FRecalculateValue = true;
        }

        /// <summary>
        /// Clears the list of CRLs
        /// </summary>
        public void ClearCRLs()
        {
            FCRLs.Clear();
            FRecalculateValue = true;
            return;
        }

        /// <summary>
        /// Clears the list of OCSP responses
        /// </summary>
        public void ClearOCSPResponses()
        {
            FOCSPResponses.Clear();
            FRecalculateValue = true;
        }

        /// <summary>
        /// Empties both lists but leaves OtherRevType and OtherRevValues as they are; SetValue
        /// resets those itself.
        /// </summary>
        public void Clear()
        {
            ClearCRLs();
            ClearOCSPResponses();
            FRecalculateValue = true;
        }

        /// <summary>
        /// Provides access to the indexed list of CRLs (see the CRLCount property to determine the number of known CRLs).
        /// </summary>
        [IndexerName("CRLs")]
        public TElCertificateRevocationList this[int Index]
        {
            get
            {
                return GetCRL(Index);
            }
        }

        /// <summary>
        /// returns the number of CRLs in the list of CRLs.
        /// </summary>
        public int CRLCount
        {
            get
            {
                return GetCRLCount();
            }
        }

        /// <summary>
        /// Provides access to the indexed list of OCSP responses (see the OCSPResponseCount property to determine the number of known OCSP responses).
        /// </summary>
        [SpecialName]
        public TElOCSPResponse get_OCSPResponses(int Index)
        {
            return GetOCSPResponse(Index);
        }

        /// <summary>
        /// returns the number of OCSP responses in the list of OCSP responses.
        /// </summary>
        public int OCSPResponseCount
        {
            get
            {
                return GetOCSPResponseCount();
            }
        }

        /// <summary>
        /// specifies the contents of OtherRevVals.OtherRevType.
        /// </summary>
        public byte[] OtherRevType
        {
            // Returns the stored array itself, so editing its bytes does not set FRecalculateValue
            // and is not seen by GetValue until some other change forces re-encoding.
            get
            {
                return FOtherRevType;
            }
            set
            {
                SetOtherRevType(value);
            }
        }

        /// <summary>
        /// specifies the ASN.1-encoded revocation values.
        /// </summary>
        public byte[] OtherRevValues
        {
            get
            {
                return FOtherRevValues;
            }
            set
            {
                SetOtherRevValues(value);
            }
        }
	}
}
