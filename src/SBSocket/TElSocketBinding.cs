/*
 * Holds a local bind setting: an interface address, a single port and a port range, all plain
 * get/set values.
 */
namespace SBSocket
{
	public class TElSocketBinding
	{
		protected string FLocalIntfAddress;
		protected int FPort;
		protected int FPortRangeFrom;
		protected int FPortRangeTo;

		public TElSocketBinding()
		{
		}

		/// <summary>
		/// Copies every field directly; the address string is shared by reference, as .NET strings
		/// are immutable.
		/// </summary>
		public void Assign(TElSocketBinding Source)
		{
			FLocalIntfAddress = Source.FLocalIntfAddress;
			FPort = Source.FPort;
			FPortRangeFrom = Source.FPortRangeFrom;
			FPortRangeTo = Source.FPortRangeTo;
		}

		public string LocalIntfAddress
		{
			get { return FLocalIntfAddress; }
			set { FLocalIntfAddress = value; }
		}

		public int Port
		{
			get { return FPort; }
			set { FPort = value; }
		}

		public int PortRangeFrom
		{
			get { return FPortRangeFrom; }
			set { FPortRangeFrom = value; }
		}

		public int PortRangeTo
		{
			get { return FPortRangeTo; }
			set { FPortRangeTo = value; }
		}
	}
}
