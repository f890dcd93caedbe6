/*
 * Reads and writes a CRL identifier as an ASN.1 SEQUENCE of issuer name, issue time and optional
 * INTEGER number. Loading checks the whole shape before changing any field, accepts either time
 * form, and marks a missing number with -1. Saving writes the issuer, then the time as a UTCTime,
 * then the number only when it is not negative.
 */
using static SBASN1.__Global;

namespace SBCMS
{
	/// <summary>
	/// CrlIdentifier (RFC 5126): the CRL issuer, its issue time and an optional CRL number.
	/// </summary>
	public class TElCMSCRLIdentifier : SBUtils.TSBDisposableBase
	{
		protected internal SBRDN.TElRelativeDistinguishedName FIssuer;
		protected internal System.DateTime FTime;
		/// <summary>
		/// -1 when the CRL number is absent.
		/// </summary>
		protected internal int FNumber;

		public TElCMSCRLIdentifier() : base()
		{
			FIssuer = new SBRDN.TElRelativeDistinguishedName();
			FNumber = -1;
		}

		protected internal void LoadFromTag(SBASN1Tree.TElASN1ConstrainedTag Tag)
		{
			if (Tag.TagId != SB_ASN1_SEQUENCE || Tag.Count < 2 || Tag.Count > 3 || !Tag.GetField(0).CheckType(SB_ASN1_SEQUENCE, true) ||
				!(Tag.GetField(1).CheckType(0x17, false) || Tag.GetField(1).CheckType(0x18, false)) ||
				(Tag.Count == 3 && !Tag.GetField(2).CheckType(SB_ASN1_INTEGER, false)))
				throw new EElCMSError(__Global.SInvalidCRLIdentifier);
			FIssuer.LoadFromTag((SBASN1Tree.TElASN1ConstrainedTag)Tag.GetField(0), false);
			string Time = SBUtils.__Global.StringOfBytes(((SBASN1Tree.TElASN1SimpleTag)Tag.GetField(1)).Content);
			// The tag that passed the check decides which time parser reads the text.
			FTime = Tag.GetField(1).TagId == 0x17 ? SBUtils.__Global.UTCTimeToDateTime(Time, false) : SBUtils.__Global.GeneralizedTimeToDateTime(Time);
			FNumber = Tag.Count == 3 ? SBASN1Tree.__Global.ASN1ReadInteger((SBASN1Tree.TElASN1SimpleTag)Tag.GetField(2)) : -1;
		}

		protected internal void SaveToTag(SBASN1Tree.TElASN1ConstrainedTag Tag)
		{
			Tag.TagId = SB_ASN1_SEQUENCE;
			FIssuer.SaveToTag((SBASN1Tree.TElASN1ConstrainedTag)Tag.GetField(Tag.AddField(true)));
			SBASN1Tree.TElASN1SimpleTag Field = (SBASN1Tree.TElASN1SimpleTag)Tag.GetField(Tag.AddField(false));
			// A time loaded from a GeneralizedTime is written back as a UTCTime.
			Field.TagId = 0x17;
			Field.Content = SBUtils.__Global.BytesOfString(SBUtils.__Global.DateTimeToUTCTime(FTime, false));
			// Any negative number, not only -1, is left out of the encoding.
			if (FNumber >= 0)
				SBASN1Tree.__Global.ASN1WriteInteger((SBASN1Tree.TElASN1SimpleTag)Tag.GetField(Tag.AddField(false)), FNumber);
		}
	}
}
