/*
 * Parses and builds the AuthorityKeyIdentifier value while its OID stays fixed and SetOID ignores
 * its argument. SetValue takes a buffer only when it decodes to exactly one constructed SEQUENCE.
 * It then stores the raw bytes through the base class and pulls the identifier out of the
 * SEQUENCE's fields. The KeyIdentifier setter works in the opposite direction, so the identifier
 * and the stored encoding stay in step whichever side is set.
 */
namespace SBX509Ext
{
	/// <summary>
	/// The AuthorityKeyIdentifier extension; only its keyIdentifier ([0]) is kept.
	/// </summary>
	public class TElAuthorityKeyIdentifierExtension : TElCustomExtension
	{
		protected internal byte[] FKeyIdentifier = SBUtils.__Global.EmptyBuffer;

		protected internal override void Clear()
		{
			base.Clear();
			// Clear goes through the property, so the stored value becomes a SEQUENCE holding an
			// empty [0], not an empty buffer.
			KeyIdentifier = SBUtils.__Global.EmptyBuffer;
		}

		protected internal override byte[] GetOID()
		{
			return __Global.SB_CERT_OID_AUTHORITY_KEY_IDENTIFIER;
		}

		protected internal override void SetOID(byte[] Value)
		{
		}

		protected internal override void SetValue(byte[] Value)
		{
			SBASN1Tree.TElASN1ConstrainedTag Tag = new SBASN1Tree.TElASN1ConstrainedTag();
			try
			{
				// RaiseInvalidExtensionError throws, so the following lines run only for a
				// well-formed value, and the finally block still frees Tag.
				if (!Tag.LoadFromBuffer(Value) || (Tag.Count != 1) || !Tag.GetField(0).CheckType(SBASN1.__Global.SB_ASN1_SEQUENCE, true))
					RaiseInvalidExtensionError();
				// The raw value is stored only after the check passes, so a rejected buffer leaves
				// both the old value and the old identifier in place.
				base.SetValue(Value);
				SBASN1Tree.TElASN1ConstrainedTag Seq = Tag.GetField(0) as SBASN1Tree.TElASN1ConstrainedTag;
				// The reset comes before the scan, so a SEQUENCE with no [0] gives an empty
				// identifier; if several [0] fields appear, the last one wins and other tags are
				// skipped.
				FKeyIdentifier = SBUtils.__Global.EmptyBuffer;
				for (int i = 0; i < Seq.Count; i++)
					if (Seq.GetField(i).CheckType(0x80, false))
						FKeyIdentifier = (Seq.GetField(i) as SBASN1Tree.TElASN1SimpleTag).Content;
			}
			finally
			{
				object Obj = Tag;
				SBUtils.__Global.FreeAndNil(ref Obj);
			}
		}

		/// <summary>
		/// Setting the identifier also re-encodes the extension value as SEQUENCE {[0] keyIdentifier}.
		/// </summary>
		public byte[] KeyIdentifier
		{
			get { return FKeyIdentifier; }
			set
			{
				FKeyIdentifier = value;
				// Calling base.SetValue skips the parse in the override, since the bytes are built
				// here from the new identifier.
				base.SetValue(SBASN1.__Global.WriteSequence(new byte[][] { SBASN1.__Global.WritePrimitive(0x80, value) }));
			}
		}
	}
}
