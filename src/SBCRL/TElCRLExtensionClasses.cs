namespace SBCRL
{
	/// <summary>
	/// The same extension as in certificates.
	/// </summary>
	public class TElAuthorityKeyIdentifierCRLExtension : SBX509Ext.TElAuthorityKeyIdentifierExtension
	{
	}

	// Each of the others has a fixed OID, so setting one is ignored.

	public class TElCRLNumberCRLExtension : SBX509Ext.TElCustomExtension
	{
		protected internal override byte[] GetOID()
		{
			return __Global.SB_OID_EXT_CRLNUMBER;
		}

		protected internal override void SetOID(byte[] Value)
		{
		}

		public TElCRLNumberCRLExtension() : base() {}
	}

	public class TElDeltaCRLIndicatorCRLExtension : SBX509Ext.TElCustomExtension
	{
		protected internal override byte[] GetOID()
		{
			return __Global.SB_OID_EXT_DELTACRLINDICATOR;
		}

		protected internal override void SetOID(byte[] Value)
		{
		}

		public TElDeltaCRLIndicatorCRLExtension() : base() {}
	}
}
