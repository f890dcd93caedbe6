/*
 * Base for all extensions. It keeps the OID, criticality and raw DER value, and routes the OID and
 * Value properties through the virtual GetOID, SetOID and SetValue. Subclasses override these to
 * fix the OID or to parse the value on assignment. Clear resets criticality and value but leaves
 * the OID as it was. SaveToTag fills a tag supplied by the caller, which TElExtensionWriter then
 * serialises.
 */
namespace SBX509Ext
{
	/// <summary>
	/// A certificate extension: its OID, criticality and the raw DER of its value.
	/// </summary>
	public class TElCustomExtension
	{
		protected internal byte[] FOID = SBUtils.__Global.EmptyBuffer;
		protected internal bool FCritical;
		protected internal byte[] FValue = SBUtils.__Global.EmptyBuffer;

		public TElCustomExtension()
		{
		}

		protected internal virtual void Clear()
		{
			FCritical = false;
			FValue = SBUtils.__Global.EmptyBuffer;
		}

		protected internal virtual byte[] GetOID()
		{
			return FOID;
		}

		protected internal virtual void SetOID(byte[] Value)
		{
			FOID = Value;
		}

		protected internal virtual void SetValue(byte[] Value)
		{
			FValue = Value;
		}

		protected internal void RaiseInvalidExtensionError()
		{
			throw new EElCertificateError("Invalid extension");
		}

		/// <summary>
		/// Writes the Extension SEQUENCE {extnID, critical (only when TRUE), extnValue} into Tag.
		/// </summary>
		public void SaveToTag(SBASN1Tree.TElASN1ConstrainedTag Tag)
		{
			Tag.TagId = SBASN1.__Global.SB_ASN1_SEQUENCE;
			// AddField(false) adds a primitive child, which is why the cast to TElASN1SimpleTag
			// holds.
			SBASN1Tree.TElASN1SimpleTag Field = Tag.GetField(Tag.AddField(false)) as SBASN1Tree.TElASN1SimpleTag;
			Field.TagId = SBASN1.__Global.SB_ASN1_OID;
			Field.Content = GetOID();
			// DER omits a BOOLEAN left at its FALSE default, so a non-critical extension has no
			// second field.
			if (FCritical)
			{
				Field = Tag.GetField(Tag.AddField(false)) as SBASN1Tree.TElASN1SimpleTag;
				Field.TagId = SBASN1.__Global.SB_ASN1_BOOLEAN;
				// 0xFF is the DER content of TRUE.
				Field.Content = SBUtils.__Global.GetByteArrayFromByte(0xFF);
			}
			Field = Tag.GetField(Tag.AddField(false)) as SBASN1Tree.TElASN1SimpleTag;
			Field.TagId = SBASN1.__Global.SB_ASN1_OCTETSTRING;
			// FValue is already the DER of the inner value and the OCTET STRING wraps it: a
			// SubjectKeyIdentifier value of 04 01 AB becomes 04 03 04 01 AB.
			Field.Content = FValue;
		}

		public byte[] OID
		{
			get { return GetOID(); }
			set { SetOID(value); }
		}

		public bool Critical
		{
			get { return FCritical; }
			set { FCritical = value; }
		}

		public byte[] Value
		{
			get { return FValue; }
			set { SetValue(value); }
		}
	}
}
