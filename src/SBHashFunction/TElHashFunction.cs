/*
 * Drives one hash or MAC computation through a provider. Construction checks the algorithm, picks
 * a provider, builds a key from HMAC material when that is given, and opens a context. Update
 * feeds data in, and Finish returns the result and releases the context. Dispose frees whatever
 * context and key remain.
 */
using SBCryptoProv;

namespace SBHashFunction
{
	/// <summary>
	/// A hash or MAC computed by a provider; without one the manager picks it.
	/// </summary>
	public class TElHashFunction : SBUtils.TSBDisposableBase
	{
		protected TElCustomCryptoProvider FCryptoProvider;
		protected TElCustomCryptoKey FKey;
		protected TElCustomCryptoContext FContext;

		public TElHashFunction(int Algorithm, TElCustomCryptoProvider CryptoProvider)
		{
			Init(Algorithm, CryptoProvider, null);
		}

		public TElHashFunction(int Algorithm, TElHMACKeyMaterial Key)
		{
			Init(Algorithm, (Key != null) ? Key.CryptoProvider : null, Key);
		}

		private void Init(int Algorithm, TElCustomCryptoProvider CryptoProvider, TElHMACKeyMaterial KeyMaterial)
		{
			if (!IsAlgorithmSupported(Algorithm, CryptoProvider))
				throw new EElCryptoProviderError(string.Format("Unsupported algorithm ({0})", Algorithm));
			// With no provider given, the shared manager chooses one; the HMAC constructor reaches
			// this when its key material is null.
			FCryptoProvider = CryptoProvider ?? SBCryptoProvManager.__Global.CryptoProviderManager().GetSuitableProvider(Algorithm, 0);
			if (KeyMaterial != null)
			{
				// The key comes from the same provider that will run the context.
				FKey = FCryptoProvider.CreateKey(Algorithm, 0);
				FKey.Value = KeyMaterial.Key;
			}
			FContext = FCryptoProvider.HashInit(Algorithm, FKey);
		}

		public static bool IsAlgorithmSupported(int Algorithm, TElCustomCryptoProvider CryptoProvider)
		{
			// Only hash and MAC codes qualify. When a provider is given, only that provider is
			// asked; otherwise the manager is asked.
			if (!SBUtils.__Global.IsHashAlgorithm(Algorithm) && !SBUtils.__Global.IsMACAlgorithm(Algorithm))
				return false;
			if (CryptoProvider != null)
				return CryptoProvider.IsAlgorithmSupported(Algorithm, 0);
			return SBCryptoProvManager.__Global.CryptoProviderManager().IsAlgorithmSupported(Algorithm, 0);
		}

		public void Update(byte[] Buffer, int StartIndex, int Count)
		{
			FCryptoProvider.HashUpdate(FContext, Buffer, StartIndex, Count);
		}

		public byte[] Finish()
		{
			byte[] Result = FCryptoProvider.HashFinal(FContext);
			// The context is released once the result is read, so each object serves a single
			// computation.
			FCryptoProvider.ReleaseCryptoContext(ref FContext);
			return Result;
		}

		protected override void Dispose(bool Disposing)
		{
			if (FContext != null)
				FCryptoProvider.ReleaseCryptoContext(ref FContext);
			if (FKey != null)
				FCryptoProvider.ReleaseKey(ref FKey);
			base.Dispose(Disposing);
		}
	}
}
