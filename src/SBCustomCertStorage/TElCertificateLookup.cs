/*
 * Holds the settings for a certificate lookup: a criteria bit mask, options and an issuer name
 * that is filled in place and never replaced.
 */
namespace SBCustomCertStorage
{
	public class TElCertificateLookup
	{
		protected internal int FCriteria;
		protected internal int FOptions;
		protected internal SBRDN.TElRelativeDistinguishedName FIssuerRDN = new SBRDN.TElRelativeDistinguishedName();

		public TElCertificateLookup(SBUtils.TSBComponentBase Owner)
		{
		}

		public int Criteria
		{
			get { return FCriteria; }
			set { FCriteria = value; }
		}

		public int Options
		{
			get { return FOptions; }
			set { FOptions = value; }
		}

		public SBRDN.TElRelativeDistinguishedName IssuerRDN
		{
			get { return FIssuerRDN; }
		}
	}
}
