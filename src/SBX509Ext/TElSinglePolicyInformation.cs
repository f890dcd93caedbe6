/*
 * Holds one policy entry: an identifier and a CPS URI, both null until set, and a user notice
 * object created with it that has no setter.
 */
namespace SBX509Ext
{
	public class TElSinglePolicyInformation
	{
		protected internal byte[] FPolicyIdentifier;
		protected internal string FCPSURI;
		protected internal TElUserNotice FUserNotice = new TElUserNotice();

		public byte[] PolicyIdentifier
		{
			get { return FPolicyIdentifier; }
			set { FPolicyIdentifier = value; }
		}

		public string CPSURI
		{
			get { return FCPSURI; }
			set { FCPSURI = value; }
		}

		public TElUserNotice UserNotice
		{
			get { return FUserNotice; }
		}
	}
}
