/*
 * Parses and writes one revocation reference: a SEQUENCE of up to three optional context-tagged
 * parts in fixed order, [0] CRL references, [1] OCSP references and [2] other references. The CRL
 * part is unwrapped through two nested SEQUENCEs into a list of validated IDs, each loaded by its
 * own class. The [1] and [2] parts are stored as whole encoded elements and written back unchanged
 * without a new header. Loading resets every field first.
 */
using static SBASN1.__Global;

namespace SBCMS
{
	/// <summary>
	/// One CrlOcspRef (RFC 5126). The CRL references are parsed; the OCSP and other references
	/// are kept as encoded.
	/// </summary>
	public class TElCMSRevocationRef : SBUtils.TSBDisposableBase
	{
		protected internal System.Collections.ArrayList FCRLs;
		protected internal byte[] FOCSPRefs;
		protected internal byte[] FOtherRefs;

		public TElCMSRevocationRef() : base()
		{
			FCRLs = new System.Collections.ArrayList();
			FOCSPRefs = SBUtils.__Global.EmptyBuffer;
			FOtherRefs = SBUtils.__Global.EmptyBuffer;
		}

		protected internal void LoadFromTag(SBASN1Tree.TElASN1ConstrainedTag Tag)
		{
			// Reset first so that nothing from an earlier load carries over.
			FCRLs.Clear();
			FOCSPRefs = SBUtils.__Global.EmptyBuffer;
			FOtherRefs = SBUtils.__Global.EmptyBuffer;
			if (Tag.TagId != SB_ASN1_SEQUENCE)
				throw new EElCMSError(__Global.SInvalidRevocationRefs);
			// i marks the next unread field. Each optional part is looked for only at i, which
			// enforces the [0], [1], [2] order.
			int i = 0;
			if (i < Tag.Count && Tag.GetField(i).CheckType(SB_ASN1_A0, true))
			{
				SBASN1Tree.TElASN1ConstrainedTag List = (SBASN1Tree.TElASN1ConstrainedTag)Tag.GetField(i);
				// [0] must hold exactly one SEQUENCE, which in turn must hold exactly one SEQUENCE
				// of CRL entries. That inner list may be empty.
				if (List.Count != 1 || !List.GetField(0).CheckType(SB_ASN1_SEQUENCE, true))
					throw new EElCMSError(__Global.SInvalidRevocationRefs);
				List = (SBASN1Tree.TElASN1ConstrainedTag)List.GetField(0);
				if (List.Count != 1 || !List.GetField(0).CheckType(SB_ASN1_SEQUENCE, true))
					throw new EElCMSError(__Global.SInvalidRevocationRefs);
				List = (SBASN1Tree.TElASN1ConstrainedTag)List.GetField(0);
				for (int j = 0; j < List.Count; j++)
				{
					if (!List.GetField(j).IsConstrained)
						throw new EElCMSError(__Global.SInvalidRevocationRefs);
					TElCMSCRLValidatedID ID = new TElCMSCRLValidatedID();
					// The entry is added before it is loaded, so if loading throws, the partly
					// filled entry remains in the list.
					FCRLs.Add(ID);
					ID.LoadFromTag((SBASN1Tree.TElASN1ConstrainedTag)List.GetField(j));
				}
				i++;
			}
			if (i < Tag.Count && Tag.GetField(i).CheckType(0xA1, true))
				FOCSPRefs = SaveField(Tag.GetField(i++));
			if (i < Tag.Count && Tag.GetField(i).CheckType(0xA2, true))
				FOtherRefs = SaveField(Tag.GetField(i++));
			// Any field left after the optional parts is an error, for example a second [1] or a
			// [1] placed before [0].
			if (i < Tag.Count)
				throw new EElCMSError(__Global.SInvalidRevocationRefs);
		}

		protected internal void SaveToTag(SBASN1Tree.TElASN1ConstrainedTag Tag)
		{
			Tag.TagId = SB_ASN1_SEQUENCE;
			// With no CRL entries the whole [0] wrapper is omitted. An explicitly empty [0] that
			// was loaded is therefore not written back.
			if (FCRLs.Count > 0)
			{
				SBASN1Tree.TElASN1ConstrainedTag List = (SBASN1Tree.TElASN1ConstrainedTag)Tag.GetField(Tag.AddField(true));
				List.TagId = SB_ASN1_A0;
				List = (SBASN1Tree.TElASN1ConstrainedTag)List.GetField(List.AddField(true));
				List.TagId = SB_ASN1_SEQUENCE;
				List = (SBASN1Tree.TElASN1ConstrainedTag)List.GetField(List.AddField(true));
				List.TagId = SB_ASN1_SEQUENCE;
				for (int j = 0; j < FCRLs.Count; j++)
					((TElCMSCRLValidatedID)FCRLs[j]).SaveToTag((SBASN1Tree.TElASN1ConstrainedTag)List.GetField(List.AddField(true)));
			}
			// The raw parts already carry their own tags, so WriteHeader is turned off. An empty
			// buffer means the part is absent.
			byte[][] Raw = new byte[][] { FOCSPRefs, FOtherRefs };
			for (int j = 0; j < Raw.Length; j++)
				if (Raw[j].Length > 0)
				{
					SBASN1Tree.TElASN1SimpleTag Field = (SBASN1Tree.TElASN1SimpleTag)Tag.GetField(Tag.AddField(false));
					Field.WriteHeader = false;
					Field.Content = Raw[j];
				}
		}

		private static byte[] SaveField(SBASN1Tree.TElASN1CustomTag Field)
		{
			// Two-pass encoding of the whole field, tag included: the first call measures it and
			// the second writes it into the resized buffer.
			byte[] Result = null;
			int Size = 0;
			Field.SaveToBuffer(ref Result, ref Size);
			SBUtils.__Global.SetLength(ref Result, Size);
			Field.SaveToBuffer(ref Result, ref Size);
			return Result;
		}
	}
}
