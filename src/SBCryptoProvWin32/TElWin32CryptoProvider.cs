/*
 * Adapts keys that carry a Windows CryptoAPI handle to the SBCryptoProv provider model. It reports
 * two algorithm codes, 29697 and 29698, and supports only decryption and detached signing; most
 * other operations throw EElWin32CryptoProviderError. Keys and contexts it creates are recorded in
 * FKeys and FContexts under the shared FLock, and the release methods free only objects found in
 * those lists. A decrypt or sign runs as Init, then Update, then Final on a TElWin32CryptoContext:
 * for PKI contexts Update only collects input and Final calls DecryptPKI or SignPKI twice, first
 * to measure the output and then to write it. Symmetric decryption with a native handle goes
 * through CryptDecrypt during Update and keeps the newest block in the spool so DecryptFinal can
 * strip padding. The OAEP and PSS helpers instead copy the key's secret into a temporary key from
 * another provider chosen by the provider manager.
 */
using System;
using System.Runtime.InteropServices;

namespace SBCryptoProvWin32 {

[StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
public partial class TElWin32CryptoProvider : SBCryptoProv.TElExternalCryptoProvider {
    
    /// <summary>
    /// Keys created or cloned by this provider. ReleaseKey frees a key only if it is in this list,
    /// so every path that hands out a key must add it here under FLock.
    /// </summary>
    private System.Collections.ArrayList FKeys;
    
    /// <summary>
    /// Contexts created by DecryptInit and SignInit. ReleaseCryptoContext frees only contexts found
    /// here.
    /// </summary>
    private System.Collections.ArrayList FContexts;
    
    /// <summary>
    /// Reader/writer lock guarding FKeys and FContexts; every WaitToRead or WaitToWrite is paired
    /// with Done in a finally block.
    /// </summary>
    private SBSharedResource.TElSharedResource FLock;
    
    /// <summary>
    /// Set to true by Init and exposed through TryEnhancedCryptoProvider; nothing in this class
    /// reads it.
    /// </summary>
    private bool FTryEnhancedCryptoProvider;
    
    /// <summary>
    /// When true, SignHashNative asks CryptSignHash for the signature length; when false (the Init
    /// default) it assumes a fixed 16384-byte buffer.
    /// </summary>
    private bool FNativeSizeCalculation;
    
    /// <summary>
    /// Reported through GetProviderProp for the window-handle property; Init sets it to 0 and
    /// SetProviderProp does not change it.
    /// </summary>
    private uint FWindowHandle;
    
    /// <summary>
    /// Empties the key list without freeing the keys; Deinit calls it while FLock still exists.
    /// </summary>
    private void ClearKeys() {
        FLock.WaitToWrite();
        try {
            FKeys.Clear();
        }
        finally {
            FLock.Done();
        }
    }
    
    /// <summary>
    /// Empties the context list without freeing the contexts; must run before Deinit frees FLock.
    /// </summary>
    private void ClearContexts() {
        FLock.WaitToWrite();
        try {
            FContexts.Clear();
        }
        finally {
            FLock.Done();
        }
    }
    
    /// <summary>
    /// Creates and registers a key for an OID like the OID CreateKey overload, but without checking
    /// that the algorithm is supported. AlgParams and Params are not used.
    /// </summary>
    private SBCryptoProv.TElCustomCryptoKey InternalCreateKey(byte[] AlgOID, byte[] AlgParams,
        SBRDN.TElRelativeDistinguishedName Params = null) {
        SBCryptoProv.TElCustomCryptoKey Result;
        Result = new TElWin32CryptoKey(this);
        (Result as TElWin32CryptoKey).FAlgorithm = SBUtils.__Global.GetAlgorithmByOID(AlgOID, true);
        // Registration under the write lock is what lets ReleaseKey and CloneKey recognise the key
        // later.
        FLock.WaitToWrite();
        try {
            FKeys.Add(Result);
        }
        finally {
            FLock.Done();
        }
        return Result;
    }
    
    /// <summary>
    /// Decrypts with OAEP by copying the key's secret into a temporary key from another provider,
    /// because the work is delegated rather than done through CryptoAPI. Returns false with OutSize
    /// set to the required size when the output is too small, and throws if the key is not
    /// exportable.
    /// </summary>
    private bool DecryptPKIOAEP(SBCryptoProv.TElCustomCryptoContext Context,
        byte[] Buffer, int StartIndex, int Size, ref byte[] OutBuffer,
        int OutStartIndex, ref int OutSize) {
        bool Result;
        SBCryptoProv.TElCustomCryptoKey TempKey;
        SBCryptoProv.TElCustomCryptoProvider TempCP;
        int SecLen;
        byte[] SecBuf = null;
        SBRDN.TElRelativeDistinguishedName Pars;
        TElWin32CryptoContext WinCtx;
        int OutSz;
        Result = false;
        // Required output size is the key length in bytes plus one; for a 2048-bit key, 2048 >> 3
        // = 256, so OutSz is 257.
        OutSz = ((Context as TElWin32CryptoContext).FKey.Bits >> 3) + 1;
        // Size-probe path: the caller learns the needed size and gets false, with nothing
        // decrypted.
        if (OutSize < OutSz) {
            OutSize = OutSz;
            return Result;
        }
        WinCtx = (Context as TElWin32CryptoContext);
        if (!WinCtx.FKey.IsExportable) {
            throw new EElWin32CryptoProviderError("Failed to export secret key");
        }
        // Pars carries the OAEP settings both to provider selection and to the delegated Decrypt,
        // and is freed in the outer finally.
        Pars = new SBRDN.TElRelativeDistinguishedName();
        try {
            PrepareOAEPParams(Pars, WinCtx);
            // Asks the manager for a provider that supports operation 2 (the code DecryptInit also
            // checks) on algorithm 29697 with these parameters, passing the original key.
            TempCP = SBCryptoProvManager.__Global.CryptoProviderManager().GetSuitableProvider(
                2,
                29697, 0, WinCtx.FKey, Pars);
            TempKey = TempCP.CreateKey(29697, 0, null);
            try {
                // ExportSecret is called twice: first with SecLen 0 to learn the length, then
                // again into a buffer of that size.
                SecLen = 0;
                WinCtx.FKey.ExportSecret(ref SecBuf, 0, ref SecLen, null);
                SBUtils.__Global.SetLength(ref SecBuf, SecLen);
                WinCtx.FKey.ExportSecret(ref SecBuf, 0, ref SecLen, null);
                TempKey.ImportSecret(SecBuf, 0, SecLen, null);
                TempCP.Decrypt(
                    29697,
                    0, TempKey, Buffer, StartIndex, Size, ref OutBuffer, OutStartIndex, ref OutSize, Pars, null, null);
                Result = true;
            }
            finally {
                // The temporary key holds a copy of the secret and is released even when Decrypt
                // throws.
                TempCP.ReleaseKey(ref TempKey);
            }
        }
        finally {
            // FreeAndNil needs an object reference, so Pars goes through TmpObj and is read back
            // (null afterwards).
            object TmpObj = Pars;
            SBUtils.__Global.FreeAndNil(ref TmpObj);
            Pars = TmpObj as SBRDN.TElRelativeDistinguishedName;
        }
        return Result;
    }
    
    /// <summary>
    /// Signs with PSS by copying the key's secret into a temporary key from another provider,
    /// mirroring DecryptPKIOAEP. Returns false with OutSize set to the required size when the
    /// output is too small.
    /// </summary>
    private bool SignPKIPSS(SBCryptoProv.TElCustomCryptoContext Context,
        byte[] Buffer, int StartIndex, int Size, ref byte[] OutBuffer,
        int OutStartIndex, ref int OutSize) {
        bool Result;
        SBCryptoProv.TElCustomCryptoKey TempKey;
        SBCryptoProv.TElCustomCryptoProvider TempCP;
        int SecLen;
        byte[] SecBuf = null;
        SBRDN.TElRelativeDistinguishedName Pars;
        TElWin32CryptoContext WinCtx;
        int OutSz;
        Result = false;
        // Same size rule as OAEP: a 1024-bit key gives 1024 >> 3 = 128, plus one, so 129 bytes.
        OutSz = ((Context as TElWin32CryptoContext).FKey.Bits >> 3) + 1;
        if (OutSize < OutSz) {
            OutSize = OutSz;
            return Result;
        }
        WinCtx = (Context as TElWin32CryptoContext);
        if (!WinCtx.FKey.IsExportable) {
            throw new EElWin32CryptoProviderError("Failed to export secret key");
        }
        Pars = new SBRDN.TElRelativeDistinguishedName();
        try {
            PreparePSSParams(Pars, WinCtx);
            // Looks up a provider for operation 4 (the code SignInit checks) on algorithm 29697
            // with the PSS parameters.
            TempCP = SBCryptoProvManager.__Global.CryptoProviderManager().GetSuitableProvider(
                4,
                29697, 0, WinCtx.FKey, Pars);
            TempKey = TempCP.CreateKey(29697, 0, null);
            try {
                // Two-step export as in DecryptPKIOAEP: the first call only reports the length.
                SecLen = 0;
                WinCtx.FKey.ExportSecret(ref SecBuf, 0, ref SecLen, null);
                SBUtils.__Global.SetLength(ref SecBuf, SecLen);
                WinCtx.FKey.ExportSecret(ref SecBuf, 0, ref SecLen, null);
                TempKey.ImportSecret(SecBuf, 0, SecLen, null);
                // Detached is passed as true, matching SignInit, which accepts only detached
                // signing.
                TempCP.Sign(
                    29697, TempKey, true, Buffer, StartIndex, Size,
                    ref OutBuffer, OutStartIndex, ref OutSize, Pars, null, null);
                Result = true;
            }
            finally {
                // Releasing the temporary key in finally keeps the copied secret from outliving
                // this call even on failure.
                TempCP.ReleaseKey(ref TempKey);
            }
        }
        finally {
            object TmpObj = Pars;
            SBUtils.__Global.FreeAndNil(ref TmpObj);
            Pars = TmpObj as SBRDN.TElRelativeDistinguishedName;
        }
        return Result;
    }
    
    /// <summary>
    /// Creates the lists and the lock; every method that touches FLock depends on this having run
    /// first.
    /// </summary>
    public override void Init() {
        FKeys = new System.Collections.ArrayList();
        FContexts = new System.Collections.ArrayList();
        FLock = new SBSharedResource.TElSharedResource();
        FTryEnhancedCryptoProvider = true;
        FNativeSizeCalculation = false;
        FWindowHandle = 0;
    }
    
    /// <summary>
    /// Order matters: ClearKeys and ClearContexts take FLock, so the lock is freed last. The lists
    /// are emptied, not their items freed.
    /// </summary>
    public override void Deinit() {
        ClearKeys();
        ClearContexts();
        object TmpObj = FKeys;
        SBUtils.__Global.FreeAndNil(ref TmpObj);
        FKeys = TmpObj as System.Collections.ArrayList;
        TmpObj = FContexts;
        SBUtils.__Global.FreeAndNil(ref TmpObj);
        FContexts = TmpObj as System.Collections.ArrayList;
        TmpObj = FLock;
        SBUtils.__Global.FreeAndNil(ref TmpObj);
        FLock = TmpObj as SBSharedResource.TElSharedResource;
    }
    
    /// <summary>
    /// Only the two algorithm codes 29697 and 29698 are reported as supported; Mode is ignored.
    /// </summary>
    public override bool IsAlgorithmSupported(int Algorithm, int Mode) {
        return ((Algorithm == 29697) || (Algorithm == 29698));
    }
    
    /// <summary>
    /// Maps the OID to an algorithm code and reuses the integer overload; AlgParams are ignored.
    /// </summary>
    public override bool IsAlgorithmSupported(byte[] AlgOID, byte[] AlgParams, int Mode) {
        return IsAlgorithmSupported(SBUtils.__Global.GetAlgorithmByOID(AlgOID, true), Mode);
    }
    
    /// <summary>
    /// Operations 2, 4 and 9 need a TElWin32CryptoKey that is secret or has a nonzero native
    /// handle; operation 11 needs only a supported algorithm and accepts any key. Algorithm and
    /// Mode are not checked for operations 2, 4 and 9.
    /// </summary>
    public override bool IsOperationSupported(int Operation, int Algorithm,
        int Mode, SBCryptoProv.TElCustomCryptoKey Key,
        SBRDN.TElRelativeDistinguishedName Params) {
        return ((((Operation == 2) || (Operation == 4) || (Operation == 9)) && (Key is TElWin32CryptoKey) && (Key.IsSecret || ((Key as TElWin32CryptoKey).FHandle != 0)))
                || ((Operation == 11) && ((Algorithm == 29697) || (Algorithm == 29698))));
    }
    
    public override bool IsOperationSupported(int Operation, byte[] AlgOID,
        byte[] AlgParams, int Mode, SBCryptoProv.TElCustomCryptoKey Key,
        SBRDN.TElRelativeDistinguishedName Params) {
        // Mode is forced to 0 when forwarding, whatever the caller passed.
        return IsOperationSupported(Operation, SBUtils.__Global.GetAlgorithmByOID(AlgOID, true), 0, Key, Params);
    }
    
    /// <summary>
    /// Supported algorithms have no properties here and get an empty buffer; other algorithms are
    /// answered by the global provider manager.
    /// </summary>
    public override byte[] GetAlgorithmProperty(int Algorithm, int Mode,
        byte[] PropID) {
        if (IsAlgorithmSupported(Algorithm, Mode)) {
            return SBUtils.__Global.EmptyBuffer;
        }
        else {
            return SBCryptoProvManager.__Global.CryptoProviderManager().GetAlgorithmProperty(Algorithm, Mode, PropID);
        }
    }
    
    public override byte[] GetAlgorithmProperty(byte[] AlgOID, byte[] AlgParams,
        int Mode, byte[] PropID) {
        if (IsAlgorithmSupported(AlgOID, AlgParams, Mode)) {
            return SBUtils.__Global.EmptyBuffer;
        }
        else {
            return SBCryptoProvManager.__Global.CryptoProviderManager().GetAlgorithmProperty(AlgOID, AlgParams, Mode, PropID);
        }
    }
    
    /// <summary>
    /// Supported algorithms report class 3; other algorithms are looked up through the provider
    /// manager.
    /// </summary>
    public override int GetAlgorithmClass(int Algorithm) {
        if (IsAlgorithmSupported(Algorithm, 0)) {
            return 3;
        }
        else {
            return SBCryptoProvManager.__Global.CryptoProviderManager().GetAlgorithmClass(Algorithm);
        }
    }
    
    public override int GetAlgorithmClass(byte[] AlgOID, byte[] AlgParams) {
        if (IsAlgorithmSupported(AlgOID, AlgParams, 0)) {
            return 3;
        }
        else {
            return SBCryptoProvManager.__Global.CryptoProviderManager().GetAlgorithmClass(AlgOID, AlgParams);
        }
    }
    
    /// <summary>
    /// Lazily creates one provider in a global field and registers it, so later calls return that
    /// same instance.
    /// </summary>
    public override SBCryptoProv.TElCustomCryptoProvider GetDefaultInstance() {
        if (SBCryptoProvWin32.__Global.Win32CryptoProv == null) {
            SBCryptoProvWin32.__Global.Win32CryptoProv = new TElWin32CryptoProvider();
            SBUtils.__Global.RegisterGlobalObject(SBCryptoProvWin32.__Global.Win32CryptoProv);
        }
        return SBCryptoProvWin32.__Global.Win32CryptoProv;
    }
    
    /// <summary>
    /// Creates a key bound to this provider and registers it in FKeys; an unsupported algorithm
    /// throws with its number in the message. Params are not used.
    /// </summary>
    public override SBCryptoProv.TElCustomCryptoKey CreateKey(int Algorithm,
        int Mode, SBRDN.TElRelativeDistinguishedName Params = null) {
        SBCryptoProv.TElCustomCryptoKey Result;
        if (IsAlgorithmSupported(Algorithm, Mode)) {
            Result = new TElWin32CryptoKey(this);
            (Result as TElWin32CryptoKey).FAlgorithm = Algorithm;
            FLock.WaitToWrite();
            try {
                FKeys.Add(Result);
            }
            finally {
                FLock.Done();
            }
        }
        else {
            throw new EElWin32CryptoProviderError(string.Format("Unsupported algorithm ({0})", Algorithm));
        }
        return Result;
    }
    
    /// <summary>
    /// OID variant of CreateKey; the stored algorithm is the code mapped from the OID, and the
    /// error message shows the OID as text.
    /// </summary>
    public override SBCryptoProv.TElCustomCryptoKey CreateKey(byte[] AlgOID,
        byte[] AlgParams, SBRDN.TElRelativeDistinguishedName Params = null) {
        SBCryptoProv.TElCustomCryptoKey Result;
        if (IsAlgorithmSupported(AlgOID, AlgParams, 0)) {
            Result = new TElWin32CryptoKey(this);
            (Result as TElWin32CryptoKey).FAlgorithm = SBUtils.__Global.GetAlgorithmByOID(AlgOID, true);
            FLock.WaitToWrite();
            try {
                FKeys.Add(Result);
            }
            finally {
                FLock.Done();
            }
        }
        else {
            throw new EElWin32CryptoProviderError(string.Format("Unsupported algorithm ({0})", (
                    SBUtils.__Global.OIDToStr(AlgOID))));
        }
        return Result;
    }
    
    /// <summary>
    /// Clones only keys this provider owns: a key not found in FKeys throws "Invalid key material".
    /// </summary>
    public override SBCryptoProv.TElCustomCryptoKey CloneKey(SBCryptoProv.TElCustomCryptoKey Key) {
        SBCryptoProv.TElCustomCryptoKey Result;
        int i;
        // Lookup under the read lock, then the lock is dropped before Clone runs, so cloning is
        // not done while holding FLock.
        FLock.WaitToRead();
        try {
            i = FKeys.IndexOf(Key);
        }
        finally {
            FLock.Done();
        }
        if (i < 0) {
            throw new EElWin32CryptoProviderError("Invalid key material");
        }
        Result = Key.Clone(null);
        FLock.WaitToWrite();
        try {
            // The IndexOf check stops the same object from being added twice if Clone returns an
            // already registered key.
            if (FKeys.IndexOf(Result) < 0) FKeys.Add(Result);
        }
        finally {
            FLock.Done();
        }
        return Result;
    }
    
    /// <summary>
    /// Frees the key and sets the caller's reference to null only when it is in FKeys; an unknown
    /// key is left untouched and the reference stays as it was.
    /// </summary>
    public override void ReleaseKey(ref SBCryptoProv.TElCustomCryptoKey Key) {
        FLock.WaitToWrite();
        try {
            int i;
            i = FKeys.IndexOf(Key);
            if (i >= 0) {
                FKeys.RemoveAt(i);
                object TmpObj = Key;
                SBUtils.__Global.FreeAndNil(ref TmpObj);
                Key = TmpObj as SBCryptoProv.TElCustomCryptoKey;
            }
        }
        finally {
            FLock.Done();
        }
    }
    
    public override void DeleteKey(ref SBCryptoProv.TElCustomCryptoKey Key) {
        throw new EElWin32CryptoProviderError("Feature not available");
    }
    
    /// <summary>
    /// Encryption is not provided by this provider; both EncryptInit overloads throw.
    /// </summary>
    public override SBCryptoProv.TElCustomCryptoContext EncryptInit(int Algorithm,
        int Mode, SBCryptoProv.TElCustomCryptoKey Key,
        SBRDN.TElRelativeDistinguishedName Params = null,
        SBUtils.TSBProgressFunc ProgressFunc = null,
        object ProgressData = null) {
        throw new EElWin32CryptoProviderError("Unsupported operation");
    }
    
    public override SBCryptoProv.TElCustomCryptoContext EncryptInit(byte[] AlgOID,
        byte[] AlgParams, int Mode, SBCryptoProv.TElCustomCryptoKey Key,
        SBRDN.TElRelativeDistinguishedName Params = null,
        SBUtils.TSBProgressFunc ProgressFunc = null,
        object ProgressData = null) {
        throw new EElWin32CryptoProviderError("Unsupported operation");
    }
    
    /// <summary>
    /// Creates a decrypt context only when IsOperationSupported accepts operation 2 for this key,
    /// and registers it in FContexts so ReleaseCryptoContext can free it.
    /// </summary>
    public override SBCryptoProv.TElCustomCryptoContext DecryptInit(int Algorithm,
        int Mode, SBCryptoProv.TElCustomCryptoKey Key,
        SBRDN.TElRelativeDistinguishedName Params = null,
        SBUtils.TSBProgressFunc ProgressFunc = null,
        object ProgressData = null) {
        SBCryptoProv.TElCustomCryptoContext Result;
        if (IsOperationSupported(2, Algorithm, Mode, Key, Params)) {
            Result = new TElWin32CryptoContext(
                Algorithm, Mode, Key, TSBWin32CryptoContextOperation.ccoDecrypt, this, Params);
            FLock.WaitToWrite();
            try {
                FContexts.Add(Result);
            }
            finally {
                FLock.Done();
            }
        }
        else {
            throw new EElWin32CryptoProviderError("Unsupported operation");
        }
        return Result;
    }
    
    /// <summary>
    /// OID overload of DecryptInit; the context is built from the OID and parameters directly.
    /// </summary>
    public override SBCryptoProv.TElCustomCryptoContext DecryptInit(byte[] AlgOID,
        byte[] AlgParams, int Mode, SBCryptoProv.TElCustomCryptoKey Key,
        SBRDN.TElRelativeDistinguishedName Params = null,
        SBUtils.TSBProgressFunc ProgressFunc = null,
        object ProgressData = null) {
        SBCryptoProv.TElCustomCryptoContext Result;
        if (IsOperationSupported(2, AlgOID, AlgParams, Mode, Key, Params)) {
            Result = new TElWin32CryptoContext(
                AlgOID, AlgParams, Mode, Key, TSBWin32CryptoContextOperation.ccoDecrypt, this, Params);
            FLock.WaitToWrite();
            try {
                FContexts.Add(Result);
            }
            finally {
                FLock.Done();
            }
        }
        else {
            throw new EElWin32CryptoProviderError("Unsupported operation");
        }
        return Result;
    }
    
    /// <summary>
    /// Only detached signing is available: a supported key with Detached false throws "Feature not
    /// available", and an unsupported key throws "Unsupported operation" first.
    /// </summary>
    public override SBCryptoProv.TElCustomCryptoContext SignInit(int Algorithm,
        SBCryptoProv.TElCustomCryptoKey Key, bool Detached,
        SBRDN.TElRelativeDistinguishedName Params = null,
        SBUtils.TSBProgressFunc ProgressFunc = null,
        object ProgressData = null) {
        SBCryptoProv.TElCustomCryptoContext Result;
        if (IsOperationSupported(4, Algorithm, 0, Key, Params)) {
            if (!Detached) {
                throw new EElWin32CryptoProviderError("Feature not available");
            }
            Result = new TElWin32CryptoContext(
                Algorithm, 0, Key, TSBWin32CryptoContextOperation.ccoSignDetached, this, Params);
            FLock.WaitToWrite();
            try {
                FContexts.Add(Result);
            }
            finally {
                FLock.Done();
            }
        }
        else {
            throw new EElWin32CryptoProviderError("Unsupported operation");
        }
        return Result;
    }
    
    /// <summary>
    /// OID overload of SignInit with the same detached-only rule.
    /// </summary>
    public override SBCryptoProv.TElCustomCryptoContext SignInit(byte[] AlgOID,
        byte[] AlgParams, SBCryptoProv.TElCustomCryptoKey Key, bool Detached,
        SBRDN.TElRelativeDistinguishedName Params = null,
        SBUtils.TSBProgressFunc ProgressFunc = null,
        object ProgressData = null) {
        SBCryptoProv.TElCustomCryptoContext Result;
        if (IsOperationSupported(4, AlgOID, AlgParams, 0, Key, Params)) {
            if (!Detached) {
                throw new EElWin32CryptoProviderError("Feature not available");
            }
            Result = new TElWin32CryptoContext(
                AlgOID, AlgParams, 0, Key, TSBWin32CryptoContextOperation.ccoSignDetached, this, Params);
            FLock.WaitToWrite();
            try {
                FContexts.Add(Result);
            }
            finally {
                FLock.Done();
            }
        }
        else {
            throw new EElWin32CryptoProviderError("Unsupported operation");
        }
        return Result;
    }
    
    /// <summary>
    /// Verification is not provided here; both VerifyInit overloads throw.
    /// </summary>
    public override SBCryptoProv.TElCustomCryptoContext VerifyInit(int Algorithm,
        SBCryptoProv.TElCustomCryptoKey Key, byte[] SigBuffer, int SigStartIndex,
        int SigSize, SBRDN.TElRelativeDistinguishedName Params = null,
        SBUtils.TSBProgressFunc ProgressFunc = null,
        object ProgressData = null) {
        throw new EElWin32CryptoProviderError("Unsupported operation");
    }
    
    public override SBCryptoProv.TElCustomCryptoContext VerifyInit(byte[] AlgOID,
        byte[] AlgParams, SBCryptoProv.TElCustomCryptoKey Key,
        byte[] SigBuffer, int SigStartIndex, int SigSize,
        SBRDN.TElRelativeDistinguishedName Params = null,
        SBUtils.TSBProgressFunc ProgressFunc = null,
        object ProgressData = null) {
        throw new EElWin32CryptoProviderError("Unsupported operation");
    }
    
    public override void EncryptUpdate(SBCryptoProv.TElCustomCryptoContext Context,
        byte[] InBuffer, int InStartIndex, int InSize, ref byte[] OutBuffer,
        int OutStartIndex, ref int OutSize,
        SBRDN.TElRelativeDistinguishedName Params = null,
        SBUtils.TSBProgressFunc ProgressFunc = null,
        object ProgressData = null) {
        throw new EElWin32CryptoProviderError("Unsupported operation");
    }
    
    /// <summary>
    /// For PKI contexts the input is only appended to the spool and nothing is output; the actual
    /// decryption happens in DecryptFinal. For symmetric contexts with a native handle, data is
    /// decrypted through CryptDecrypt and the newest block is held back for padding removal.
    /// </summary>
    public override void DecryptUpdate(SBCryptoProv.TElCustomCryptoContext Context,
        byte[] InBuffer, int InStartIndex, int InSize, ref byte[] OutBuffer,
        int OutStartIndex, ref int OutSize,
        SBRDN.TElRelativeDistinguishedName Params = null,
        SBUtils.TSBProgressFunc ProgressFunc = null,
        object ProgressData = null) {
        
        int CacheSiz;
        int CompRes;
        int I;
        TElWin32CryptoContext WinCtx;
        // Any context not created by this provider is rejected before its fields are read.
        if (!(Context is TElWin32CryptoContext)) {
            throw new EElWin32CryptoProviderError("Invalid context");
        }
        WinCtx = (Context as TElWin32CryptoContext);
        if ((Context as TElWin32CryptoContext).FContextType == TSBWin32CryptoContextType.cctPKICrypto) {
            // A null OutBuffer is a size probe; OutSize 1 is reported while input is neither
            // stored nor consumed.
            if (OutBuffer != null) {
                // Spool grows by InSize each call; with 100 bytes held and 50 passed it becomes
                // 150.
                CacheSiz = (WinCtx.FSpool == null) ? 0 : WinCtx.FSpool.Length;
                SBUtils.__Global.SetLength(ref WinCtx.FSpool, CacheSiz + InSize);
                SBUtils.__Global.Move(InBuffer, InStartIndex, WinCtx.FSpool, CacheSiz, InSize);
                OutSize = 0;
            }
            else {
                OutSize = 1;
            }
        }
        else {
            // Symmetric decryption needs a native key handle; without one the operation throws.
            if ((WinCtx.FKey is TElWin32CryptoKey) && (!((WinCtx.FKey as TElWin32CryptoKey).FHandle == 0))) {
                // Size query: the output can be no larger than the input, so InSize is reported
                // and nothing is decrypted.
                if ((OutSize == 0) || (OutBuffer == null)) {
                    OutSize = InSize;
                    return;
                }
                uint DataLen;
                System.Runtime.InteropServices.GCHandle InBufPin;
                uint Decrypted;
                // DataLen starts as the ciphertext length; CryptDecrypt replaces it with the
                // plaintext length.
                DataLen = (uint)InSize;
                // Pinning keeps the garbage collector from moving InBuffer while native code holds
                // its address.
                InBufPin = System.Runtime.InteropServices.GCHandle.Alloc(InBuffer, System.Runtime.InteropServices.GCHandleType.Pinned);
                try {
                    // CryptDecrypt decrypts InBuffer in place and writes the plaintext length back
                    // into DataLen, which is why the input buffer is pinned and why it is read
                    // again afterwards as plaintext. The final flag is zero, so CryptoAPI itself
                    // leaves the padding in place.
                    Decrypted = SBWinCrypt.__Global.CryptDecrypt(
                            (WinCtx.FKey as TElWin32CryptoKey).FHandle, 0, 0, 0,
                            SBUtils.__Global.UnsafeAddrOfPinnedByteArrayElement(InBufPin, InStartIndex),
                            ref DataLen);
                }
                finally {
                    InBufPin.Free();
                }
                if (Decrypted != 0) {
                    // CompRes is how many bytes can be released while still keeping one BlockSize
                    // of plaintext back. With BlockSize 16, an empty spool and DataLen 32 it is
                    // 16; on a second 32-byte call with 16 spooled it is 16 + 32 - 16 = 32.
                    CompRes = ((WinCtx.FSpool == null) ? 0 : WinCtx.FSpool.Length) + (int)DataLen - WinCtx.BlockSize;
                    int Released = 0;
                    CacheSiz = (WinCtx.FSpool == null) ? 0 : WinCtx.FSpool.Length;
                    // Spooled bytes are older than the new plaintext, so they are released first.
                    // In the second call above, I = min(32, 16) = 16 bytes come from the spool and
                    // the spool shrinks to 0.
                    I = SBUtils.__Global.Min(CompRes, CacheSiz);
                    SBUtils.__Global.Move(WinCtx.FSpool, 0, OutBuffer, OutStartIndex, I);
                    SBUtils.__Global.Move(WinCtx.FSpool, I, WinCtx.FSpool, 0, CacheSiz - I);
                    SBUtils.__Global.SetLength(ref WinCtx.FSpool, CacheSiz - I);
                    Released += I;
                    CompRes -= I;
                    // The rest of the release comes from the front of the freshly decrypted input:
                    // 16 bytes in both calls above, giving Released 16 and then 32.
                    SBUtils.__Global.Move(InBuffer, InStartIndex, OutBuffer, OutStartIndex + Released, CompRes);
                    Released += CompRes;
                    CacheSiz = (WinCtx.FSpool == null) ? 0 : WinCtx.FSpool.Length;
                    // The decrypted bytes that were not released, DataLen minus CompRes, are added
                    // to the spool behind what is already held, so it always keeps the newest
                    // block for the final padding check.
                    SBUtils.__Global.SetLength(ref WinCtx.FSpool, CacheSiz + (int)DataLen - CompRes);
                    SBUtils.__Global.Move(InBuffer, InStartIndex + CompRes, WinCtx.FSpool, CacheSiz, (int)DataLen - CompRes);
                    
                    // OutSize reports only what was written to OutBuffer; the held-back block
                    // stays in FSpool for DecryptFinal.
                    OutSize = Released;
                }
                else {
                    // CryptDecrypt reports failure with zero, and the Win32 error code is put in
                    // the message.
                    throw new EElWin32CryptoProviderError(string.Format("CryptoAPI error {0}", (
                                System.Runtime.InteropServices.Marshal.GetLastWin32Error())));
                }
            }
            else {
                throw new EElWin32CryptoProviderError("Unsupported operation");
            }
        }
    }
    
    /// <summary>
    /// For PKI contexts the input either goes into the spool (when it is already a hash) or into
    /// the hash context; nothing is output until SignFinal. For other context types this method
    /// does nothing and leaves OutSize unchanged.
    /// </summary>
    public override void SignUpdate(SBCryptoProv.TElCustomCryptoContext Context,
        byte[] InBuffer, int InStartIndex, int InSize, ref byte[] OutBuffer,
        int OutStartIndex, ref int OutSize,
        SBRDN.TElRelativeDistinguishedName Params = null,
        SBUtils.TSBProgressFunc ProgressFunc = null,
        object ProgressData = null) {
        int CacheSiz;
        TElWin32CryptoContext WinCtx;
        if (!(Context is TElWin32CryptoContext)) {
            throw new EElWin32CryptoProviderError("Invalid context");
        }
        if ((Context as TElWin32CryptoContext).FContextType == TSBWin32CryptoContextType.cctPKICrypto) {
            // A null OutBuffer is a size probe answered with 1, and the input is not consumed.
            if (OutBuffer != null) {
                WinCtx = (Context as TElWin32CryptoContext);
                if (WinCtx.FInputIsHash) {
                    CacheSiz = (WinCtx.FSpool == null) ? 0 : WinCtx.FSpool.Length;
                    SBUtils.__Global.SetLength(ref WinCtx.FSpool, CacheSiz + InSize);
                    SBUtils.__Global.Move(InBuffer, InStartIndex, WinCtx.FSpool, CacheSiz, InSize);
                    OutSize = 0;
                }
                else {
                    // Data to be signed is hashed incrementally through the provider that owns
                    // FHashContext, so SignFinal only has to finish the hash.
                    WinCtx.FHashContext.CryptoProvider.HashUpdate(WinCtx.FHashContext, InBuffer, InStartIndex, InSize, Params, null, null);
                    OutSize = 0;
                }
            }
            else {
                OutSize = 1;
            }
        }
    }
    
    public override void VerifyUpdate(SBCryptoProv.TElCustomCryptoContext Context,
        byte[] InBuffer, int InStartIndex, int InSize, ref byte[] OutBuffer,
        int OutStartIndex, ref int OutSize,
        SBRDN.TElRelativeDistinguishedName Params = null,
        SBUtils.TSBProgressFunc ProgressFunc = null,
        object ProgressData = null) {
        throw new EElWin32CryptoProviderError("Unsupported operation");
    }
    
    public override void EncryptFinal(SBCryptoProv.TElCustomCryptoContext Context,
        ref byte[] Buffer, int StartIndex, ref int Size,
        SBRDN.TElRelativeDistinguishedName Params = null,
        SBUtils.TSBProgressFunc ProgressFunc = null,
        object ProgressData = null) {
        throw new EElWin32CryptoProviderError("Unsupported operation");
    }
    
    /// <summary>
    /// For PKI contexts, decrypts everything spooled by DecryptUpdate in one go; for symmetric
    /// contexts, strips the padding from the block held back in FSpool and writes what remains.
    /// </summary>
    public override void DecryptFinal(SBCryptoProv.TElCustomCryptoContext Context,
        ref byte[] Buffer, int StartIndex, ref int Size,
        SBRDN.TElRelativeDistinguishedName Params = null,
        SBUtils.TSBProgressFunc ProgressFunc = null,
        object ProgressData = null) {
        
        TElWin32CryptoContext WinCtx;
        int NeededSize;
        int i;
        int j;
        byte[] NormalSpool = null;
        if (!(Context is TElWin32CryptoContext)) {
            throw new EElWin32CryptoProviderError("Invalid context");
        }
        WinCtx = (Context as TElWin32CryptoContext);
        if ((Context as TElWin32CryptoContext).FContextType == TSBWin32CryptoContextType.cctPKICrypto) {
            NeededSize = 0;
            // The first DecryptPKI call passes a null output and a zero size only to learn the
            // plaintext length into NeededSize; the real decryption happens below once the caller's
            // buffer is known to be large enough.
            DecryptPKI(
                    WinCtx, WinCtx.FSpool, 0, (WinCtx.FSpool == null) ? 0 : WinCtx.FSpool.Length, ref NormalSpool, 0, ref NeededSize);
            // With no buffer the needed size is returned; a zero result is reported as 1.
            if (Buffer == null) {
                Size = NeededSize;
                if (Size == 0) {
                    Size = 1;
                }
            }
            else {
                // A provided buffer that is smaller than the measured size throws instead of
                // truncating.
                if (Size < NeededSize) {
                    throw new EElWin32CryptoProviderError("Buffer too small");
                }
                // The second call uses the caller's buffer and its Size, and a false result
                // throws.
                if (!DecryptPKI(WinCtx, WinCtx.FSpool, 0, (WinCtx.FSpool == null) ? 0 : WinCtx.FSpool.Length, ref Buffer, StartIndex, ref Size)) {
                    throw new EElWin32CryptoProviderError("Decryption failed");
                }
            }
        }
        else {
            if ((WinCtx.FKey is TElWin32CryptoKey) && (!((WinCtx.FKey as TElWin32CryptoKey).FHandle == 0))) {
                // Size 0 asks for the held-back length; the padded spool length is returned, an
                // upper bound on the real output.
                if (Size == 0) {
                    Size = (WinCtx.FSpool == null) ? 0 : WinCtx.FSpool.Length;
                }
                else {
                    if (((WinCtx.FSpool == null) ? 0 : WinCtx.FSpool.Length) > 0) {
                        // The last byte gives the padding length: a 16-byte spool ending in four
                        // bytes of value 4 gives i = 4, and all four are checked to equal 4.
                        i = WinCtx.FSpool[WinCtx.FSpool.Length - 1];
                        j = WinCtx.FSpool.Length;
                        // A padding length larger than the spool throws before indexing out of
                        // range.
                        if (i > j) {
                            throw new EElWin32CryptoProviderError("Invalid symmetric cipher padding");
                        }
                        for (int k = 0; k < i; k++) {
                            if (WinCtx.FSpool[(j - k) - 1] != i) {
                                throw new EElWin32CryptoProviderError("Invalid symmetric cipher padding");
                            }
                        }
                        // In the example above, Size becomes 16 - 4 = 12 and those 12 leading
                        // bytes are copied to Buffer.
                        Size = j - i;
                        SBUtils.__Global.Move(WinCtx.FSpool, 0, Buffer, StartIndex, Size);
                    }
                    else {
                        Size = 0;
                    }
                }
            }
            else {
                // Without a native handle nothing is produced and Size is set to 0.
                Size = 0;
            }
        }
    }
    
    /// <summary>
    /// Builds the value to sign once, then measures and writes the signature with SignPKI. Non-PKI
    /// contexts produce no output and leave Size unchanged.
    /// </summary>
    public override void SignFinal(SBCryptoProv.TElCustomCryptoContext Context,
        ref byte[] Buffer, int StartIndex, ref int Size,
        SBRDN.TElRelativeDistinguishedName Params = null,
        SBUtils.TSBProgressFunc ProgressFunc = null,
        object ProgressData = null) {
        TElWin32CryptoContext WinCtx;
        int NeededSize;
        byte[] NormalSpool = null;
        byte[] DigestData;
        if (!(Context is TElWin32CryptoContext)) {
            throw new EElWin32CryptoProviderError("Invalid context");
        }
        if ((Context as TElWin32CryptoContext).FContextType == TSBWin32CryptoContextType.cctPKICrypto) {
            WinCtx = (Context as TElWin32CryptoContext);
            // FSignSource is set only when empty, so a measuring call followed by a writing call
            // signs the same value.
            if (((WinCtx.FSignSource == null) ? 0 : WinCtx.FSignSource.Length) == 0) {
                if (WinCtx.FInputIsHash) {
                    // When the input is already a hash, the spooled bytes are signed as they are.
                    WinCtx.FSignSource = WinCtx.FSpool;
                }
                else {
                    if (WinCtx.FHashContext != null) {
                        // The hash is finished and its context released right away, which is why
                        // the digest is cached in FSignSource rather than computed again on the
                        // next call.
                        DigestData = WinCtx.FHashContext.CryptoProvider.HashFinal(WinCtx.FHashContext, null, null, null);
                        if (WinCtx.FHashContext.CryptoProvider != null) WinCtx.FHashContext.CryptoProvider.ReleaseCryptoContext(ref WinCtx.FHashContext);
                    }
                    else {
                        // With no hash context the source is an empty buffer.
                        DigestData = SBUtils.__Global.EmptyBuffer;
                    }
                    WinCtx.FSignSource = DigestData;
                }
            }
            NeededSize = 0;
            // This first SignPKI call only measures the signature length into NeededSize; the caller's
            // buffer is filled only by the second call.
            SignPKI(WinCtx, WinCtx.FSignSource, 0, (WinCtx.FSignSource == null) ? 0 : WinCtx.FSignSource.Length, ref NormalSpool, 0, ref NeededSize
                );
            // With no buffer the measured size is returned; a zero result is reported as 1.
            if (Buffer == null) {
                Size = NeededSize;
                if (Size == 0) {
                    Size = 1;
                }
            }
            else {
                // A provided buffer smaller than the measured size throws rather than producing a
                // partial signature.
                if (Size < NeededSize) {
                    throw new EElWin32CryptoProviderError("Buffer too small");
                }
                if (!SignPKI(WinCtx, WinCtx.FSignSource, 0, (WinCtx.FSignSource == null) ? 0 : WinCtx.FSignSource.Length, ref Buffer, StartIndex, ref
                            Size)) {
                    throw new EElWin32CryptoProviderError("Signing failed");
                }
            }
        }
    }
    
    public override int VerifyFinal(SBCryptoProv.TElCustomCryptoContext Context,
        ref byte[] Buffer, int StartIndex, ref int Size,
        SBRDN.TElRelativeDistinguishedName Params = null,
        SBUtils.TSBProgressFunc ProgressFunc = null,
        object ProgressData = null) {
        throw new EElWin32CryptoProviderError("Unsupported operation");
    }
    
    /// <summary>
    /// Hashing, random generation and key storage are not provided by this provider; those members
    /// throw.
    /// </summary>
    public override SBCryptoProv.TElCustomCryptoContext HashInit(int Algorithm,
        SBCryptoProv.TElCustomCryptoKey Key,
        SBRDN.TElRelativeDistinguishedName Params = null,
        SBUtils.TSBProgressFunc ProgressFunc = null,
        object ProgressData = null) {
        throw new EElWin32CryptoProviderError("Unsupported operation");
    }
    
    public override SBCryptoProv.TElCustomCryptoContext HashInit(byte[] AlgOID,
        byte[] AlgParams, SBCryptoProv.TElCustomCryptoKey Key,
        SBRDN.TElRelativeDistinguishedName Params = null,
        SBUtils.TSBProgressFunc ProgressFunc = null,
        object ProgressData = null) {
        throw new EElWin32CryptoProviderError("Unsupported operation");
    }
    
    public override void HashUpdate(SBCryptoProv.TElCustomCryptoContext Context,
        byte[] Buffer, int StartIndex, int Size,
        SBRDN.TElRelativeDistinguishedName Params = null,
        SBUtils.TSBProgressFunc ProgressFunc = null,
        object ProgressData = null) {
        throw new EElWin32CryptoProviderError("Unsupported operation");
    }
    
    public override byte[] HashFinal(SBCryptoProv.TElCustomCryptoContext Context,
        SBRDN.TElRelativeDistinguishedName Params = null,
        SBUtils.TSBProgressFunc ProgressFunc = null,
        object ProgressData = null) {
        throw new EElWin32CryptoProviderError("Unsupported operation");
    }
    
    /// <summary>
    /// Rejects foreign contexts, then frees and nulls a context only if it is in FContexts; other
    /// contexts are left unchanged.
    /// </summary>
    public override void ReleaseCryptoContext(ref SBCryptoProv.TElCustomCryptoContext Context) {
        int i;
        if (!(Context is TElWin32CryptoContext)) {
            throw new EElWin32CryptoProviderError("Invalid context");
        }
        FLock.WaitToWrite();
        try {
            i = FContexts.IndexOf(Context);
            if (i >= 0) {
                FContexts.RemoveAt(i);
                object TmpObj = Context;
                SBUtils.__Global.FreeAndNil(ref TmpObj);
                Context = TmpObj as SBCryptoProv.TElCustomCryptoContext;
            }
        }
        finally {
            FLock.Done();
        }
    }

    public override SBCryptoProv.TElCustomCryptoKeyStorage CreateKeyStorage(
        bool Persistent, SBRDN.TElRelativeDistinguishedName Params = null) {
        throw new EElWin32CryptoProviderError("Feature not available");
    }
    
    public override void ReleaseKeyStorage(ref SBCryptoProv.TElCustomCryptoKeyStorage KeyStorage) {
        throw new EElWin32CryptoProviderError("Feature not available");
    }
    
    public override void DeleteKeyStorage(ref SBCryptoProv.TElCustomCryptoKeyStorage KeyStorage) {
        throw new EElWin32CryptoProviderError("Feature not available");
    }
    
    public override void RandomInit(byte[] BaseData, int BaseStartIndex,
        int BaseDataSize, SBRDN.TElRelativeDistinguishedName Params = null) {
        throw new EElWin32CryptoProviderError("Unsupported operation");
    }
    
    public override void RandomSeed(byte[] Data, int DataStartIndex, int DataSize) {
        throw new EElWin32CryptoProviderError("Unsupported operation");
    }
    
    public override void RandomGenerate(ref byte[] Buffer, int StartIndex, int Size) {
        throw new EElWin32CryptoProviderError("Unsupported operation");
    }
    
    public override int RandomGenerate(int MaxValue) {
        throw new EElWin32CryptoProviderError("Unsupported operation");
    }
    
    /// <summary>
    /// The window-handle property returns FWindowHandle as an integer buffer; all other properties
    /// are answered by the base class.
    /// </summary>
    public override byte[] GetProviderProp(byte[] PropID, byte[] Default = null) {
        if (SBUtils.__Global.CompareContent(PropID, SBCryptoProv.__Global.SB_PROVPROP_WINDOW_HANDLE)) {
            return SBCryptoProvUtils.__Global.GetBufferFromInteger((int)(FWindowHandle));
        }
        else {
            return base.GetProviderProp(PropID, Default);
        }
    }
    
    /// <summary>
    /// Setting the window-handle property returns without changing any state and without passing it
    /// to the base class; other properties go to the base class.
    /// </summary>
    public override void SetProviderProp(byte[] PropID, byte[] Value) {
        if (SBUtils.__Global.CompareContent(
                 PropID, SBCryptoProv.__Global.SB_PROVPROP_WINDOW_HANDLE)) {
            return;
        }
        base.SetProviderProp(PropID, Value);
    }

    /// <summary>
    /// Returns the shared MetaClass singleton, which SetAsDefault also uses.
    /// </summary>
    public override SBCryptoProv.TElCustomCryptoProvider.MetaClass GetMetaClass() { return TElWin32CryptoProvider.MetaClass.instance; }
    public static void SetAsDefault() { MetaClass.instance.SetAsDefault(); }

    public TElWin32CryptoProvider() :
        base() {
    }
    
    /// <summary>
    /// Stores the flag only; the value set in Init is true.
    /// </summary>
    public bool TryEnhancedCryptoProvider {
        get {
            return FTryEnhancedCryptoProvider;
        }
        set {
            FTryEnhancedCryptoProvider = value;
        }
    }
    
    /// <summary>
    /// Controls how SignHashNative sizes its output, as described at FNativeSizeCalculation.
    /// </summary>
    public bool NativeSizeCalculation {
        get {
            return FNativeSizeCalculation;
        }
        set {
            FNativeSizeCalculation = value;
        }
    }
    
    /// <summary>
    /// Maps an OID to one of the CALG identifier buffers held in SBCryptoProvWin32.__Global; an
    /// algorithm without an entry throws with the OID as text.
    /// </summary>
    private byte[] GetCALGIdByOID(byte[] OID) {
        switch (SBUtils.__Global.GetAlgorithmByOID(OID, true)) {
            case 29697: return SBCryptoProvWin32.__Global.CALG_RSA_KEYX_ID;
            case 28674: return SBCryptoProvWin32.__Global.CALG_DES_ID;
            case 28675: return SBCryptoProvWin32.__Global.CALG_3DES_ID;
            case 28676: return SBCryptoProvWin32.__Global.CALG_RC2_ID;
            case 28673: return SBCryptoProvWin32.__Global.CALG_RC4_ID;
            case 28677: return SBCryptoProvWin32.__Global.CALG_AES_128_ID;
            case 28678: return SBCryptoProvWin32.__Global.CALG_AES_192_ID;
            case 28679: return SBCryptoProvWin32.__Global.CALG_AES_256_ID;
            default: throw new EElWin32CryptoProviderError(string.Format("Unsupported algorithm ({0})", SBUtils.__Global.OIDToStr(OID)));
        }
    }
    
    /// <summary>
    /// Fills Pars with the settings the delegated OAEP decryption needs: the algorithm prefix flag,
    /// the hash algorithm as an OID, whether input is already a hash, the hash function OID, and
    /// the OAEP scheme.
    /// </summary>
    private void PrepareOAEPParams(SBRDN.TElRelativeDistinguishedName Pars, TElWin32CryptoContext WinCtx) {
        Pars.Add(SBCryptoProv.__Global.SB_CTXPROP_USE_ALGORITHM_PREFIX, SBCryptoProvUtils.__Global.GetBufferFromBool(true), 0);
        Pars.Add(SBCryptoProv.__Global.SB_CTXPROP_HASH_ALGORITHM, SBUtils.__Global.GetOIDByAlgorithm(WinCtx.FHashAlgorithm)
                , 0);
        Pars.Add(SBCryptoProv.__Global.SB_CTXPROP_INPUT_IS_HASH,
                SBCryptoProvUtils.__Global.GetBufferFromBool(WinCtx.FInputIsHash), 0);
        Pars.Add(SBCryptoProv.__Global.SB_CTXPROP_HASH_FUNC_OID, WinCtx.FHashFuncOID, 0);
        Pars.Add(SBCryptoProv.__Global.SB_CTXPROP_ALGORITHM_SCHEME, SBCryptoProvWin32.__Global.SB_ALGSCHEME_OAEP, 0);
    }
    
    /// <summary>
    /// Signs a CryptoAPI hash handle into OutBuf. Returns false with OutBufSize set to the required
    /// size when the output is too small, or with OutBufSize 0 when CryptoAPI fails. BufPin is
    /// supplied by the caller, and this method allocates and frees the pin.
    /// </summary>
    private bool SignHashNative(uint Hash, uint KeySpec, ref byte[] OutBuf, int OutBufStartIndex, ref int OutBufSize, SBCryptoProv.TElCustomCryptoContext Context, ref System.Runtime.InteropServices.GCHandle BufPin) {
        bool Result;
        uint Sz = 0;
        byte[] Buf = null;
        int i;
        byte Tmp;
        byte[] R;
        byte[] S;
        Result = true;
        if (FNativeSizeCalculation) {
            // Size query: CryptSignHash with a null buffer reports the signature length into Sz,
            // and a zero return means failure.
            Result = !(SBWinCrypt.__Global.CryptSignHash(Hash, KeySpec, null, 0, System.IntPtr.Zero, ref Sz) == 0);
        }
        else {
            Sz = 16384;
        }
        if (Result) {
            if (Context.Algorithm == 29698) {
                // Algorithm 29698 gets 16 extra bytes of room, so its size check is larger than
                // the raw CryptoAPI length.
                Sz = Sz + 16;
            }
            // A too-small output returns false with OutBufSize set to what is needed, so the
            // caller can retry with a larger buffer.
            if (OutBufSize < (int)Sz) {
                OutBufSize = (int)(Sz);
                Result = false;
            }
            else {
                // Signing goes into a temporary buffer because the result must be reordered or
                // re-encoded before it reaches OutBuf.
                SBUtils.__Global.SetLength(ref Buf, (int)( Sz));
                BufPin = System.Runtime.InteropServices.GCHandle.Alloc(Buf, System.Runtime.InteropServices.GCHandleType.Pinned);
                try {
                    // On return Sz holds the number of signature bytes actually written.
                    Result = !(SBWinCrypt.__Global.CryptSignHash(
                                 Hash, KeySpec, null, 0,
                                 SBUtils.__Global.UnsafeAddrOfPinnedArrayElement(BufPin), ref Sz) == 0);
                }
                finally {
                    BufPin.Free();
                }
                if (!Result) {
                    OutBufSize = 0;
                    return Result;
                }
                // CryptSignHash returns the signature with its least significant byte first, so
                // the bytes are copied in reverse order into OutBuf. This path does not compare Sz
                // with OutBufSize again.
                if (Context.Algorithm != 29698) {
                    /* reverse the signature */
                    for (i = 0; i < (int)Sz; i++) {
                        OutBuf[i + OutBufStartIndex] = Buf[(int)(Sz - i - 1)];
                    }
                    OutBufSize = (int)(Sz);
                }
                else {
                    // A 40-byte result for algorithm 29698 is treated as two 20-byte halves that
                    // are re-encoded with SBDSA; any other length is copied as is.
                    if (Sz == 40) {
                        /* reverse the whole buffer to get R and S in big-endian order */
                        for (i = 0; i < (int)(Sz / 2); i++) {
                            Tmp = Buf[(int)(Sz - i - 1)];
                            Buf[(int)(Sz - i - 1)] = Buf[i];
                            Buf[i] = Tmp;
                        }
                        // After the reversal the second half of the buffer becomes R and the first
                        // half becomes S.
                        R = SBUtils.__Global.CloneBuffer(Buf, 20, 20);
                        S = SBUtils.__Global.CloneBuffer(Buf, 0, 20);
                        // EncodeSignature is called once with i = 0 to learn the encoded length,
                        // then again after Buf is resized to that length.
                        i = 0;
                        SBDSA.__Global.EncodeSignature(R, S, ref Buf, ref i);
                        SBUtils.__Global.SetLength(ref Buf, i);
                        SBDSA.__Global.EncodeSignature(R, S, ref Buf, ref i);
                        // An encoded signature longer than the output returns false with
                        // OutBufSize set to the needed length.
                        if (i <= OutBufSize) {
                            SBUtils.__Global.Move(Buf, 0, OutBuf, OutBufStartIndex, i);
                            OutBufSize = i;
                        }
                        else {
                            OutBufSize = i;
                            Result = false;
                        }
                    }
                    else if ((int)(Sz) <= OutBufSize) {
                        OutBufSize = (int)(Sz);
                        SBUtils.__Global.Move(Buf, 0, OutBuf, OutBufStartIndex, OutBufSize);
                    }
                    else {
                        OutBufSize = (int)(Sz);
                        Result = false;
                    }
                }
            }
        }
        else {
            OutBufSize = 0;
        }
        return Result;
    }
    
    /// <summary>
    /// Builds PSS settings like PrepareOAEPParams, except the input-is-hash flag is always true and
    /// the scheme is PSS.
    /// </summary>
    private void PreparePSSParams(SBRDN.TElRelativeDistinguishedName Pars, TElWin32CryptoContext WinCtx) {
        Pars.Add(SBCryptoProv.__Global.SB_CTXPROP_USE_ALGORITHM_PREFIX, SBCryptoProvUtils.__Global.GetBufferFromBool(true), 0);
        Pars.Add(SBCryptoProv.__Global.SB_CTXPROP_HASH_ALGORITHM, SBUtils.__Global.GetOIDByAlgorithm(WinCtx.FHashAlgorithm)
                , 0);
        Pars.Add(SBCryptoProv.__Global.SB_CTXPROP_INPUT_IS_HASH, SBCryptoProvUtils.__Global.GetBufferFromBool(true), 0
                );
        Pars.Add(SBCryptoProv.__Global.SB_CTXPROP_HASH_FUNC_OID, WinCtx.FHashFuncOID, 0);
        Pars.Add(SBCryptoProv.__Global.SB_CTXPROP_ALGORITHM_SCHEME, SBCryptoProvWin32.__Global.SB_ALGSCHEME_PSS, 0);
    }

    [StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
    public new class MetaClass : SBCryptoProv.TElExternalCryptoProvider.MetaClass {
        protected internal MetaClass() : base() { }
        internal static readonly MetaClass instance = new MetaClass();
        public static MetaClass Instance { get { return instance; } }
        public override Type ActualType { get { return typeof(TElWin32CryptoProvider); } }
        public override void SetAsDefault() { DoSetAsDefault(instance); }
        public override object @new() { return new TElWin32CryptoProvider(); }
    }
}
}
