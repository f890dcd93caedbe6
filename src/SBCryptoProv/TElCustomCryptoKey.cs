namespace SBCryptoProv
{
	public abstract class TElCustomCryptoKey : SBUtils.TSBDisposableBase
	{
		protected TElCustomCryptoProvider FCryptoProvider;
		protected byte[] FValue;
		protected byte[] FIV;

		protected TElCustomCryptoKey(TElCustomCryptoProvider CryptoProvider)
		{
			FCryptoProvider = CryptoProvider;
		}

		public TElCustomCryptoProvider CryptoProvider
		{
			get { return FCryptoProvider; }
		}

		public abstract int Bits { get; }

		public abstract bool IsExportable { get; }

		public abstract bool IsSecret { get; }

		/// <summary>
		/// A Size smaller than the secret (0 included) only reports the size needed.
		/// </summary>
		public abstract void ExportSecret(ref byte[] Buffer, int StartIndex, ref int Size, SBRDN.TElRelativeDistinguishedName Params = null);

		public abstract void ImportSecret(byte[] Buffer, int StartIndex, int Size, SBRDN.TElRelativeDistinguishedName Params = null);

		public abstract TElCustomCryptoKey Clone(SBRDN.TElRelativeDistinguishedName Params = null);

		// Symmetric and MAC keys carry their key bytes and initial vector here.
		public virtual byte[] Value
		{
			get { return FValue; }
			set { FValue = SBUtils.__Global.CloneBuffer(value); }
		}

		public virtual byte[] IV
		{
			get { return FIV; }
			set { FIV = SBUtils.__Global.CloneBuffer(value); }
		}
	}
}
