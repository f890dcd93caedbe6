/*
 * Parses a DER CRL just far enough to read its issuer name and issue time. It keeps a copy of the
 * loaded bytes so that SaveToBuffer can hand them back unchanged.
 */
using static SBASN1.__Global;

namespace SBCRL
{
	/// <summary>
	/// A CRL (RFC 5280 CertificateList), kept as loaded; the issuer and the issue time are read
	/// from it.
	/// </summary>
	public class TElCertificateRevocationList : SBUtils.TSBControlBase
	{
		private byte[] FSource;
		private SBRDN.TElRelativeDistinguishedName FIssuer;
		private System.DateTime FThisUpdate;

		public TElCertificateRevocationList(SBUtils.TSBComponentBase Owner) : base()
		{
			FSource = SBUtils.__Global.EmptyBuffer;
			FIssuer = new SBRDN.TElRelativeDistinguishedName();
		}

		/// <summary>
		/// Returns 0, or 8705 when the buffer is no CRL. The buffer is copied, as callers reuse it.
		/// </summary>
		public int LoadFromBuffer(byte[] Buffer)
		{
			const int InvalidFormat = 8705;
			SBASN1Tree.TElASN1ConstrainedTag Tag = new SBASN1Tree.TElASN1ConstrainedTag();
			try
			{
				// The buffer must hold exactly one top-level element, and that element must be a
				// SEQUENCE.
				if (!Tag.LoadFromBuffer(Buffer) || Tag.Count != 1 || !Tag.GetField(0).CheckType(SB_ASN1_SEQUENCE, true))
					return InvalidFormat;
				SBASN1Tree.TElASN1ConstrainedTag CRL = (SBASN1Tree.TElASN1ConstrainedTag)Tag.GetField(0);
				// A CertificateList has three parts: the signed body, the signature algorithm and
				// the signature. Only the body is read.
				if (CRL.Count != 3 || !CRL.GetField(0).CheckType(SB_ASN1_SEQUENCE, true))
					return InvalidFormat;
				SBASN1Tree.TElASN1ConstrainedTag TBS = (SBASN1Tree.TElASN1ConstrainedTag)CRL.GetField(0);
				// The version is optional; the signature algorithm and the issuer come next.
				int i = TBS.Count > 0 && TBS.GetField(0).CheckType(SB_ASN1_INTEGER, false) ? 1 : 0;
				// i is 1 when the version is present. In that case at least 4 body fields are
				// needed, with the signature algorithm at 1, the issuer at 2 and the time at 3.
				if (TBS.Count < i + 3 || !TBS.GetField(i).CheckType(SB_ASN1_SEQUENCE, true) || !TBS.GetField(i + 1).CheckType(SB_ASN1_SEQUENCE, true))
					return InvalidFormat;
				SBASN1Tree.TElASN1CustomTag Time = TBS.GetField(i + 2);
				// 0x17 is UTCTime and 0x18 is GeneralizedTime, the two forms the time may take.
				if (!Time.CheckType(0x17, false) && !Time.CheckType(0x18, false))
					return InvalidFormat;
				SBRDN.TElRelativeDistinguishedName Issuer = new SBRDN.TElRelativeDistinguishedName();
				Issuer.LoadFromTag((SBASN1Tree.TElASN1ConstrainedTag)TBS.GetField(i + 1), false);
				string S = SBUtils.__Global.StringOfBytes(((SBASN1Tree.TElASN1SimpleTag)Time).Content);
				System.DateTime ThisUpdate = Time.TagId == 0x17 ? SBUtils.__Global.UTCTimeToDateTime(S, false) : SBUtils.__Global.GeneralizedTimeToDateTime(S);
				// State is replaced only after every check has passed, so a rejected buffer leaves
				// the earlier CRL loaded.
				FIssuer = Issuer;
				FThisUpdate = ThisUpdate;
				FSource = SBUtils.__Global.CloneBuffer(Buffer);
				return 0;
			}
			finally
			{
				// The parsed tree is freed on every return, including the early ones.
				object TempObj = Tag;
				SBUtils.__Global.FreeAndNil(ref TempObj);
			}
		}

		public bool SaveToBuffer(ref byte[] Buffer, ref int Size)
		{
			// The caller's buffer is not grown. Too small a Size only reports the needed length:
			// Size 0 for a 300-byte CRL returns false and sets Size to 300.
			if (Size < FSource.Length)
			{
				Size = FSource.Length;
				return false;
			}
			Size = FSource.Length;
			SBUtils.__Global.Move(FSource, 0, Buffer, 0, Size);
			return true;
		}

		public SBRDN.TElRelativeDistinguishedName Issuer
		{
			get { return FIssuer; }
		}

		public System.DateTime ThisUpdate
		{
			get { return FThisUpdate; }
		}
	}
}
