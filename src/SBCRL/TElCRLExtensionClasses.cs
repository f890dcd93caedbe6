namespace SBCRL
{
	// Each class has a fixed OID, so setting one is ignored.

	public class TElAuthorityKeyIdentifierCRLExtension : SBX509Ext.TElCustomExtension
	{
		protected internal override byte[] GetOID()
		{
			return __Global.SB_OID_EXT_AUTHORITYKEYIDENTIFIER;
		}

		protected internal override void SetOID(byte[] Value)
		{
		}

		public TElAuthorityKeyIdentifierCRLExtension() : base() {}
	}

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
