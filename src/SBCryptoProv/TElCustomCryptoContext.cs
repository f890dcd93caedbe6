/*
 * Base for the per-operation state a provider returns from its Init calls. It records that
 * provider, and an algorithm id held in a protected field that only derived classes can assign.
 */
namespace SBCryptoProv
{
	public abstract class TElCustomCryptoContext : SBUtils.TSBDisposableBase
	{
		protected TElCustomCryptoProvider FCryptoProvider;
		protected int FAlgorithm;

		protected TElCustomCryptoContext(TElCustomCryptoProvider CryptoProvider)
		{
			FCryptoProvider = CryptoProvider;
		}

		public TElCustomCryptoProvider CryptoProvider
		{
			get { return FCryptoProvider; }
		}

		public virtual int Algorithm
		{
			get { return FAlgorithm; }
		}
	}
}
