/*
 * Holds a distribution point: an Included mask, reason flags, and two GeneralNames lists that are
 * created with the object and have no setters, so callers fill them in place.
 */
namespace SBX509Ext
{
	public class TElDistributionPoint
	{
		protected internal int FIncluded;
		protected internal int FReasonFlags;
		protected internal TElGeneralNames FName = new TElGeneralNames();
		protected internal TElGeneralNames FCRLIssuer = new TElGeneralNames();

		public int Included
		{
			get { return FIncluded; }
			set { FIncluded = value; }
		}

		public int ReasonFlags
		{
			get { return FReasonFlags; }
			set { FReasonFlags = value; }
		}

		public TElGeneralNames Name
		{
			get { return FName; }
		}

		public TElGeneralNames CRLIssuer
		{
			get { return FCRLIssuer; }
		}
	}
}
