/*
 * Works like the authority variant: the OID is fixed and SetOID ignores its argument. SetValue
 * accepts only a buffer that decodes to exactly one primitive OCTET STRING. It keeps the raw bytes
 * in the base class and that string's content as the identifier.
 */
namespace SBX509Ext
{
	/// <summary>
	/// The SubjectKeyIdentifier extension; its value is OCTET STRING keyIdentifier.
	/// </summary>
	public class TElSubjectKeyIdentifierExtension : TElCustomExtension
	{
		protected internal byte[] FKeyIdentifier = SBUtils.__Global.EmptyBuffer;

		protected internal override void Clear()
		{
			base.Clear();
			// After Clear the stored value is 04 00, the encoding of an empty identifier, not an
			// empty buffer.
			KeyIdentifier = SBUtils.__Global.EmptyBuffer;
		}

		protected internal override byte[] GetOID()
		{
			return __Global.SB_CERT_OID_SUBJECT_KEY_IDENTIFIER;
		}

		protected internal override void SetOID(byte[] Value)
		{
		}

		protected internal override void SetValue(byte[] Value)
		{
			SBASN1Tree.TElASN1ConstrainedTag Tag = new SBASN1Tree.TElASN1ConstrainedTag();
			try
			{
				// For example, 04 02 AB CD passes and yields AB CD, while a second top-level
				// element makes Count 2 and is rejected.
				if (!Tag.LoadFromBuffer(Value) || (Tag.Count != 1) || !Tag.GetField(0).CheckType(SBASN1.__Global.SB_ASN1_OCTETSTRING, false))
					RaiseInvalidExtensionError();
				base.SetValue(Value);
				FKeyIdentifier = (Tag.GetField(0) as SBASN1Tree.TElASN1SimpleTag).Content;
			}
			finally
			{
				object Obj = Tag;
				SBUtils.__Global.FreeAndNil(ref Obj);
			}
		}

		/// <summary>
		/// Setting the identifier also re-encodes the extension value.
		/// </summary>
		public byte[] KeyIdentifier
		{
			get { return FKeyIdentifier; }
			set
			{
				FKeyIdentifier = value;
				// Calling base.SetValue avoids parsing bytes that were just built from the
				// identifier.
				base.SetValue(SBASN1.__Global.WriteOctetString(value));
			}
		}
	}
}
