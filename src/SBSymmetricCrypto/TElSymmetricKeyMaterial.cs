/*
 * Keeps its own copies of the key and IV, because each setter clones the array it is given. The
 * constructor ignores its provider.
 */
namespace SBSymmetricCrypto
{
	public class TElSymmetricKeyMaterial
	{
		protected byte[] FKey;
		protected byte[] FIV;

		public TElSymmetricKeyMaterial(SBCryptoProv.TElCustomCryptoProvider CryptoProvider)
		{
		}

		public byte[] Key
		{
			get { return FKey; }
			set { FKey = SBUtils.__Global.CloneBuffer(value); }
		}

		public byte[] IV
		{
			get { return FIV; }
			set { FIV = SBUtils.__Global.CloneBuffer(value); }
		}
	}
}
