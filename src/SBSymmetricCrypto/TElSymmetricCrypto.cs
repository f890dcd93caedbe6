/*
 * Decrypts a whole buffer in one call through a crypto provider. A constructor fixes the
 * algorithm, by OID or by numeric ID, and the mode; KeyMaterial and Padding are set afterwards.
 * Each Decrypt call creates its own key and context, runs one update and one final step, and
 * releases both before returning.
 */
using SBCryptoProv;

namespace SBSymmetricCrypto
{
	public class TElSymmetricCrypto
	{
		protected TElCustomCryptoProvider FCryptoProvider;
		protected byte[] FAlgOID;
		protected int FAlgorithm;
		protected TSBSymmetricCryptoMode FMode;
		protected TElSymmetricKeyMaterial FKeyMaterial;
		protected TSBSymmetricCipherPadding FPadding;

		// Without a provider the manager picks one for the algorithm.
		public TElSymmetricCrypto(byte[] AlgOID, TSBSymmetricCryptoMode Mode, TElCustomCryptoProvider CryptoProvider)
		{
			FAlgOID = SBUtils.__Global.CloneBuffer(AlgOID);
			FMode = Mode;
			FCryptoProvider = CryptoProvider ?? SBCryptoProvManager.__Global.CryptoProviderManager().GetSuitableProvider(FAlgOID, SBUtils.__Global.EmptyBuffer, __Global.ConvertSymmetricCryptoMode(Mode));
		}

		public TElSymmetricCrypto(int AlgID, TSBSymmetricCryptoMode Mode, TElCustomCryptoProvider CryptoProvider)
		{
			FAlgorithm = AlgID;
			FMode = Mode;
			FCryptoProvider = CryptoProvider ?? SBCryptoProvManager.__Global.CryptoProviderManager().GetSuitableProvider(AlgID, __Global.ConvertSymmetricCryptoMode(Mode));
		}

		public TElSymmetricKeyMaterial KeyMaterial
		{
			get { return FKeyMaterial; }
			set { FKeyMaterial = value; }
		}

		public TSBSymmetricCipherPadding Padding
		{
			get { return FPadding; }
			set { FPadding = value; }
		}

		/// <summary>
		/// OutSize is the room at OutBuffer[OutIndex] on entry and the plaintext length on exit.
		/// </summary>
		public void Decrypt(byte[] InBuffer, int InIndex, int InSize, ref byte[] OutBuffer, int OutIndex, ref int OutSize)
		{
			int Mode = __Global.ConvertSymmetricCryptoMode(FMode);
			// FAlgOID is set only by the OID constructor, where CloneBuffer makes it non-null.
			// Whether it is set therefore picks the OID calls or the numeric-ID calls, here and at
			// DecryptInit.
			TElCustomCryptoKey Key = (FAlgOID != null) ? FCryptoProvider.CreateKey(FAlgOID, SBUtils.__Global.EmptyBuffer) : FCryptoProvider.CreateKey(FAlgorithm, Mode);
			try
			{
				if (FKeyMaterial != null)
				{
					Key.Value = FKeyMaterial.Key;
					Key.IV = FKeyMaterial.IV;
				}
				SBRDN.TElRelativeDistinguishedName Params = new SBRDN.TElRelativeDistinguishedName();
				// Padding reaches the provider as a one-entry property list holding the enum's
				// integer value.
				Params.Add(SBCryptoProv.__Global.SB_CTXPROP_PADDING_TYPE, SBCryptoProvUtils.__Global.GetBufferFromInteger((int)FPadding), 0);
				TElCustomCryptoContext Context = (FAlgOID != null) ? FCryptoProvider.DecryptInit(FAlgOID, SBUtils.__Global.EmptyBuffer, Mode, Key, Params) : FCryptoProvider.DecryptInit(FAlgorithm, Mode, Key, Params);
				try
				{
					// Size starts as the whole room and comes back as what the update wrote, and
					// the final step gets the room left right after that. For example, with
					// OutSize 32, an update that writes 16 and a final step that writes 5 at
					// OutIndex+16, OutSize becomes 21.
					int Size = OutSize;
					FCryptoProvider.DecryptUpdate(Context, InBuffer, InIndex, InSize, ref OutBuffer, OutIndex, ref Size);
					int Rest = OutSize - Size;
					FCryptoProvider.DecryptFinal(Context, ref OutBuffer, OutIndex + Size, ref Rest);
					OutSize = Size + Rest;
				}
				finally
				{
					// The context is released before the key it was built from; both releases run
					// even if decryption throws.
					FCryptoProvider.ReleaseCryptoContext(ref Context);
				}
			}
			finally
			{
				FCryptoProvider.ReleaseKey(ref Key);
			}
		}
	}
}
