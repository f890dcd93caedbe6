/*
 * Holds provider options, here the maximum public key size, which the virtual Init sets to 8192
 * from the constructor and Assign copies.
 */
namespace SBCryptoProv
{
	public class TElCustomCryptoProviderOptions
	{
		protected virtual void Init()
		{
			this.FMaxPublicKeySize = 8192;
		}

		public TElCustomCryptoProviderOptions()
		{
			Init();
		}
		public virtual void Assign(TElCustomCryptoProviderOptions Options)
		{
			this.FMaxPublicKeySize = Options.FMaxPublicKeySize;
		}

		protected int FMaxPublicKeySize;
		public int MaxPublicKeySize { get{return FMaxPublicKeySize;} set{FMaxPublicKeySize = value;} }
	}
}
