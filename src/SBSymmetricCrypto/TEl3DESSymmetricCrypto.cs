/*
 * Triple-DES cipher class that forwards every constructor argument to the base unchanged.
 */
namespace SBSymmetricCrypto
{
	public class TEl3DESSymmetricCrypto : TElSymmetricCrypto
	{
		public TEl3DESSymmetricCrypto(byte[] AlgOID, TSBSymmetricCryptoMode Mode, SBCryptoProv.TElCustomCryptoProvider CryptoProvider) : base(AlgOID, Mode, CryptoProvider)
		{
		}
	}
}
