/*
 * Holds the state of one built-in provider operation: a symmetric cipher, a hash or MAC object, or
 * an RSA key with its gathered input, plus settings read from Params when the context is built.
 * The provider fills one slot per context and later branches on which one is set.
 */
using SBCryptoProv;

namespace SBCryptoProvBuiltIn
{
	internal class TElBuiltInCryptoContext : TElCustomCryptoContext
	{
		internal SBCryptoProvBuiltInSym.TElBuiltInSymmetricCrypto FCipher;
		internal object FHash;
		internal TElBuiltInCryptoKey FKey;
		internal byte[] FSpool = SBUtils.__Global.EmptyBuffer;
		internal byte[] FScheme;
		/// <summary>
		/// SHA-1 unless Params carries a hash property; RSA operations resolve it through RSAHash.
		/// </summary>
		internal int FHashAlgorithm = SBConstants.__Global.SB_ALGORITHM_DGST_SHA1;
		internal bool FInputIsHash;
		internal int FPadding;

		public TElBuiltInCryptoContext(TElCustomCryptoProvider CryptoProvider, int Algorithm, SBRDN.TElRelativeDistinguishedName Params) : base(CryptoProvider)
		{
			FAlgorithm = Algorithm;
			// SB_CTXPROP_HASH_FUNC_OID is not read: .NET takes the MGF1 hash from the main hash.
			for (int i = 0; Params != null && i < Params.Count; i++)
			{
				byte[] OID = Params.get_OIDs(i);
				byte[] Value = Params[i];
				// Unknown OIDs are skipped, and a repeated OID overwrites the earlier value.
				if (SBUtils.__Global.CompareContent(OID, SBCryptoProv.__Global.SB_CTXPROP_ALGORITHM_SCHEME))
					FScheme = Value;
				else if (SBUtils.__Global.CompareContent(OID, SBCryptoProv.__Global.SB_CTXPROP_HASH_ALGORITHM))
					FHashAlgorithm = SBUtils.__Global.GetHashAlgorithmByOID(Value);
				else if (SBUtils.__Global.CompareContent(OID, SBCryptoProv.__Global.SB_CTXPROP_INPUT_IS_HASH))
					FInputIsHash = SBCryptoProvUtils.__Global.GetBoolFromBuffer(Value, false);
				else if (SBUtils.__Global.CompareContent(OID, SBCryptoProv.__Global.SB_CTXPROP_PADDING_TYPE))
					FPadding = SBCryptoProvUtils.__Global.GetIntegerPropFromBuffer(Value, 0);
			}
		}

		internal void Spool(byte[] Buffer, int StartIndex, int Size)
		{
			// Appends to the spool: 10 bytes held plus Size 6 gives 16, with the new bytes at
			// 10..15.
			int Old = FSpool.Length;
			SBUtils.__Global.SetLength(ref FSpool, Old + Size);
			SBUtils.__Global.Move(Buffer, StartIndex, FSpool, Old, Size);
		}

		protected override void Dispose(bool Disposing)
		{
			// The type check lets hash objects that are not disposable pass through.
			if (FHash is System.IDisposable)
				(FHash as System.IDisposable).Dispose();
			FHash = null;
			base.Dispose(Disposing);
		}
	}
}
