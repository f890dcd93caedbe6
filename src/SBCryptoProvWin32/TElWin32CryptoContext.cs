/*
 * Holds the state of one CryptoAPI provider operation: the key, whether the algorithm is
 * public-key or symmetric, and the hash and scheme chosen through context properties. The
 * constructor reads those properties from an RDN of OID and value pairs. For a detached signature
 * over raw data, it opens a hash context from another provider. Dispose releases that hash context
 * before the base cleanup runs.
 */
namespace SBCryptoProvWin32 {

public enum TSBWin32CryptoContextOperation {
    ccoDecrypt,
    ccoSignDetached
}

public enum TSBWin32CryptoContextType {
    cctSymCrypto,
    cctPKICrypto
}

public class TElWin32CryptoContext : SBCryptoProv.TElCustomCryptoContext {

    internal TSBWin32CryptoContextType FContextType;

    internal SBCryptoProv.TElCustomCryptoKey FKey;

    internal byte[] FSpool;

    internal byte[] FSignSource;

    internal SBCryptoProv.TElCustomCryptoContext FHashContext;

    internal bool FInputIsHash;

    internal int FHashAlgorithm;

    internal byte[] FHashFuncOID;

    internal byte[] FScheme;

    public TElWin32CryptoContext(int Algorithm, int Mode, SBCryptoProv.TElCustomCryptoKey Key,
        TSBWin32CryptoContextOperation Operation, SBCryptoProv.TElCustomCryptoProvider Prov,
        SBRDN.TElRelativeDistinguishedName Params) : base(Prov) {
        FAlgorithm = Algorithm;
        // Two algorithm codes count as public-key work; every other code is treated as symmetric.
        FContextType = ((Algorithm == 29697) || (Algorithm == 29698)) ? TSBWin32CryptoContextType.cctPKICrypto : TSBWin32CryptoContextType.cctSymCrypto;
        FKey = Key;
        FInputIsHash = false;
        // These defaults hold unless Params overrides them: SHA-1, raw input data, no hash
        // function OID and no scheme.
        FHashAlgorithm = SBConstants.__Global.SB_ALGORITHM_DGST_SHA1;
        FHashFuncOID = SBUtils.__Global.EmptyBuffer;
        FScheme = SBUtils.__Global.EmptyBuffer;
        // A later entry for the same OID overwrites an earlier one, and unrecognised OIDs are
        // ignored. A null Params keeps every default.
        for (int i = 0; (Params != null) && (i < Params.Count); i++) {
            byte[] OID = Params.get_OIDs(i);
            if (SBUtils.__Global.CompareContent(OID, SBCryptoProv.__Global.SB_CTXPROP_INPUT_IS_HASH)) {
                FInputIsHash = SBCryptoProvUtils.__Global.GetBoolFromBuffer(Params[i], false);
            }
            else if (SBUtils.__Global.CompareContent(OID, SBCryptoProv.__Global.SB_CTXPROP_HASH_ALGORITHM)) {
                FHashAlgorithm = SBUtils.__Global.GetAlgorithmByOID(Params[i], true);
            }
            else if (SBUtils.__Global.CompareContent(OID, SBCryptoProv.__Global.SB_CTXPROP_HASH_FUNC_OID)) {
                FHashFuncOID = SBUtils.__Global.CloneBuffer(Params[i]);
            }
            else if (SBUtils.__Global.CompareContent(OID, SBCryptoProv.__Global.SB_CTXPROP_ALGORITHM_SCHEME)) {
                FScheme = SBUtils.__Global.CloneBuffer(Params[i]);
            }
        }
        // The hash algorithm used here is whichever one Params left in FHashAlgorithm, since the
        // loop above has already run.
        if ((Operation == TSBWin32CryptoContextOperation.ccoSignDetached) && !FInputIsHash) {
            // The CryptoAPI provider signs digests only; the data is hashed by another provider.
            FHashContext = SBCryptoProvManager.__Global.CryptoProviderManager().GetSuitableProvider(FHashAlgorithm, 0).HashInit(
                FHashAlgorithm, null, null, null, null);
        }
    }

    /// <summary>
    /// Resolves the algorithm OID to its code and then runs the main constructor with it.
    /// </summary>
    public TElWin32CryptoContext(byte[] AlgOID, byte[] AlgParams, int Mode, SBCryptoProv.TElCustomCryptoKey Key,
        TSBWin32CryptoContextOperation Operation, SBCryptoProv.TElCustomCryptoProvider Prov,
        SBRDN.TElRelativeDistinguishedName Params) :
        this(SBUtils.__Global.GetAlgorithmByOID(AlgOID, true), Mode, Key, Operation, Prov, Params) {
    }

    // No symmetric context is ever built, so nothing is held back for padding.
    public int BlockSize {
        get {
            return 0;
        }
    }

    /// <summary>
    /// The hash context is released through the provider that created it, and only then does the
    /// base class clean up.
    /// </summary>
    protected override void Dispose(bool Disposing) {
        if (FHashContext != null) {
            FHashContext.CryptoProvider.ReleaseCryptoContext(ref FHashContext);
        }
        base.Dispose(Disposing);
    }
}
}
