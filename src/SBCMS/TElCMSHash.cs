/*
 * Holds a hash algorithm code, its raw parameter bytes and a hash value, mapped to and from a
 * SEQUENCE of an AlgorithmIdentifier and an OCTET STRING. Loading turns the OID into an algorithm
 * code and keeps any parameters as one whole DER element. Saving turns the code back into an OID
 * and emits the stored parameters unchanged. Empty parameters mean no parameter field is written.
 */
using static SBASN1.__Global;

namespace SBCMS
{
	/// <summary>
	/// OtherHashAlgAndValue (RFC 5126): an algorithm identifier and the hash value.
	/// </summary>
	public class TElCMSHash : SBUtils.TSBDisposableBase
	{
		protected internal int FHashAlgorithm;
		protected internal byte[] FHashAlgorithmParams;
		protected internal byte[] FHashValue;

		public TElCMSHash() : base()
		{
			FHashAlgorithm = SBConstants.__Global.SB_ALGORITHM_DGST_SHA1;
			FHashAlgorithmParams = SBUtils.__Global.EmptyBuffer;
			FHashValue = SBUtils.__Global.EmptyBuffer;
		}

		protected internal void LoadFromTag(SBASN1Tree.TElASN1ConstrainedTag Tag)
		{
			// The outer shape and the AlgorithmIdentifier are both checked before any field is
			// assigned, so a malformed tag leaves the object unchanged.
			if (Tag == null || Tag.TagId != SB_ASN1_SEQUENCE || Tag.Count != 2 || !Tag.GetField(0).CheckType(SB_ASN1_SEQUENCE, true) || !Tag.GetField(1).CheckType(SB_ASN1_OCTETSTRING, false))
				throw new EElCMSError(__Global.SInvalidOtherHash);
			SBASN1Tree.TElASN1ConstrainedTag AlgId = (SBASN1Tree.TElASN1ConstrainedTag)Tag.GetField(0);
			if (AlgId.Count < 1 || AlgId.Count > 2 || !AlgId.GetField(0).CheckType(SB_ASN1_OBJECT, false))
				throw new EElCMSError(__Global.SInvalidOtherHash);
			FHashAlgorithm = SBUtils.__Global.GetAlgorithmByOID(((SBASN1Tree.TElASN1SimpleTag)AlgId.GetField(0)).Content, false);
			// Reset here so that parameters from an earlier load do not survive when this
			// identifier has none.
			FHashAlgorithmParams = SBUtils.__Global.EmptyBuffer;
			if (AlgId.Count == 2)
			{
				int Size = 0;
				// The first call leaves the required length in Size. After the resize, the second
				// call fills the buffer with the element, header included.
				AlgId.GetField(1).SaveToBuffer(ref FHashAlgorithmParams, ref Size);
				SBUtils.__Global.SetLength(ref FHashAlgorithmParams, Size);
				AlgId.GetField(1).SaveToBuffer(ref FHashAlgorithmParams, ref Size);
			}
			FHashValue = ((SBASN1Tree.TElASN1SimpleTag)Tag.GetField(1)).Content;
		}

		protected internal void SaveToTag(SBASN1Tree.TElASN1ConstrainedTag Tag)
		{
			Tag.TagId = SB_ASN1_SEQUENCE;
			SBASN1Tree.TElASN1ConstrainedTag AlgId = (SBASN1Tree.TElASN1ConstrainedTag)Tag.GetField(Tag.AddField(true));
			AlgId.TagId = SB_ASN1_SEQUENCE;
			SBASN1Tree.TElASN1SimpleTag Field = (SBASN1Tree.TElASN1SimpleTag)AlgId.GetField(AlgId.AddField(false));
			Field.TagId = SB_ASN1_OBJECT;
			// The OID is derived from the algorithm code, so the round trip depends on the
			// code-to-OID mapping.
			Field.Content = SBUtils.__Global.GetOIDByAlgorithm(FHashAlgorithm);
			// Parameters are kept as whole DER elements, so they are written without a header.
			if (FHashAlgorithmParams != null && FHashAlgorithmParams.Length > 0)
			{
				Field = (SBASN1Tree.TElASN1SimpleTag)AlgId.GetField(AlgId.AddField(false));
				Field.WriteHeader = false;
				Field.Content = FHashAlgorithmParams;
			}
			// The hash value follows the AlgorithmIdentifier, in the order LoadFromTag expects.
			Field = (SBASN1Tree.TElASN1SimpleTag)Tag.GetField(Tag.AddField(false));
			Field.TagId = SB_ASN1_OCTETSTRING;
			Field.Content = FHashValue;
		}
	}
}
