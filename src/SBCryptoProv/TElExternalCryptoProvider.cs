/*
 * Abstract provider base with no members of its own beyond constructors and a nested MetaClass.
 */
namespace SBCryptoProv
{
	public abstract class TElExternalCryptoProvider : TElCustomCryptoProvider
	{
		protected TElExternalCryptoProvider() : base()
		{
		}

		public new class MetaClass : TElCustomCryptoProvider.MetaClass
		{
			protected internal MetaClass() : base()
			{
			}
		}
	}
}
