using SBCryptoProv;
using RDN = SBRDN.TElRelativeDistinguishedName;

namespace SBCryptoProvManager
{
	/// <summary>
	/// Asks the default provider first, then the built-in one, which is always there.
	/// </summary>
	public class TElCryptoProviderManager
	{
		private TElCustomCryptoProvider FDefaultCryptoProvider;

		public TElCustomCryptoProvider DefaultCryptoProvider
		{
			get { return FDefaultCryptoProvider; }
			set { FDefaultCryptoProvider = value; }
		}

		public TElCustomCryptoProvider BuiltInCryptoProvider
		{
			get { return SBCryptoProvBuiltIn.__Global.BuiltInCryptoProvider(); }
		}

		private TElCustomCryptoProvider[] Providers()
		{
			TElCustomCryptoProvider BuiltIn = BuiltInCryptoProvider;
			if (FDefaultCryptoProvider == null || FDefaultCryptoProvider == BuiltIn)
				return new TElCustomCryptoProvider[] { BuiltIn };
			return new TElCustomCryptoProvider[] { FDefaultCryptoProvider, BuiltIn };
		}

		// Callers use the result unchecked; they ask IsAlgorithmSupported on it afterwards.
		public TElCustomCryptoProvider GetSuitableProvider(int Algorithm, int Mode)
		{
			foreach (TElCustomCryptoProvider P in Providers())
				if (P.IsAlgorithmSupported(Algorithm, Mode))
					return P;
			return BuiltInCryptoProvider;
		}

		public TElCustomCryptoProvider GetSuitableProvider(byte[] AlgOID, byte[] AlgParams, int Mode)
		{
			foreach (TElCustomCryptoProvider P in Providers())
				if (P.IsAlgorithmSupported(AlgOID, AlgParams, Mode))
					return P;
			return BuiltInCryptoProvider;
		}

		/// <summary>
		/// Finds a provider other than the key's own for an operation on that key: a provider
		/// hands here the work it cannot do itself, so getting it back would loop.
		/// </summary>
		public TElCustomCryptoProvider GetSuitableProvider(int Operation, int Algorithm, int Mode, TElCustomCryptoKey Key, RDN Params)
		{
			foreach (TElCustomCryptoProvider P in Providers())
			{
				if (Key != null && Key.CryptoProvider != null && P.GetType() == Key.CryptoProvider.GetType())
					continue;
				if (P.IsOperationSupported(Operation, Algorithm, Mode, Key, Params))
					return P;
			}
			throw new EElCryptoProviderError("Unsupported operation");
		}

		public bool IsAlgorithmSupported(int Algorithm, int Mode)
		{
			return GetSuitableProvider(Algorithm, Mode).IsAlgorithmSupported(Algorithm, Mode);
		}

		public bool IsAlgorithmSupported(byte[] AlgOID, byte[] AlgParams, int Mode)
		{
			return GetSuitableProvider(AlgOID, AlgParams, Mode).IsAlgorithmSupported(AlgOID, AlgParams, Mode);
		}

		// Providers pass unsupported algorithms back here, so only a supporting one is asked.
		public byte[] GetAlgorithmProperty(int Algorithm, int Mode, byte[] PropID)
		{
			TElCustomCryptoProvider P = GetSuitableProvider(Algorithm, Mode);
			return P.IsAlgorithmSupported(Algorithm, Mode) ? P.GetAlgorithmProperty(Algorithm, Mode, PropID) : SBUtils.__Global.EmptyBuffer;
		}

		public byte[] GetAlgorithmProperty(byte[] AlgOID, byte[] AlgParams, int Mode, byte[] PropID)
		{
			TElCustomCryptoProvider P = GetSuitableProvider(AlgOID, AlgParams, Mode);
			return P.IsAlgorithmSupported(AlgOID, AlgParams, Mode) ? P.GetAlgorithmProperty(AlgOID, AlgParams, Mode, PropID) : SBUtils.__Global.EmptyBuffer;
		}

		public int GetAlgorithmClass(int Algorithm)
		{
			TElCustomCryptoProvider P = GetSuitableProvider(Algorithm, 0);
			return P.IsAlgorithmSupported(Algorithm, 0) ? P.GetAlgorithmClass(Algorithm) : 0;
		}

		public int GetAlgorithmClass(byte[] AlgOID, byte[] AlgParams)
		{
			TElCustomCryptoProvider P = GetSuitableProvider(AlgOID, AlgParams, 0);
			return P.IsAlgorithmSupported(AlgOID, AlgParams, 0) ? P.GetAlgorithmClass(AlgOID, AlgParams) : 0;
		}
	}
}
