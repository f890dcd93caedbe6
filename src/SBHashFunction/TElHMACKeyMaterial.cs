/*
 * Pairs an HMAC key with the provider meant to use it. The setter stores a clone of the bytes,
 * while the getter returns the stored array.
 */
namespace SBHashFunction
{
	public class TElHMACKeyMaterial
	{
		protected SBCryptoProv.TElCustomCryptoProvider FCryptoProvider;
		protected byte[] FKey;

		public TElHMACKeyMaterial(SBCryptoProv.TElCustomCryptoProvider CryptoProvider)
		{
			FCryptoProvider = CryptoProvider;
		}

		public SBCryptoProv.TElCustomCryptoProvider CryptoProvider
		{
			get { return FCryptoProvider; }
		}

		public byte[] Key
		{
			get { return FKey; }
			set { FKey = SBUtils.__Global.CloneBuffer(value); }
		}
	}
}
