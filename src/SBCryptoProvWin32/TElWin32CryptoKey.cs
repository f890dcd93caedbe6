/*
 * Wraps a CryptoAPI key handle together with the provider context that holds it, and releases both
 * together. Import converts the DER key into a blob through SBMSKeyBlob, measuring first and then
 * filling. It then acquires a verify-only context, trying the AES provider type first when the
 * owning provider asks for it, and imports the blob as exportable. Export runs the same path in
 * reverse. Clone carries the secret through an export and a re-import into a fresh key of the same
 * provider.
 */
using System;

namespace SBCryptoProvWin32 {

/// <summary>
/// A key held by the CryptoAPI. Secrets come in and go out as the DER private keys of
/// SBMSKeyBlob (PKCS#1 RSAPrivateKey for RSA); the CryptoAPI sees them as PRIVATEKEYBLOBs.
/// </summary>
public class TElWin32CryptoKey : SBCryptoProv.TElCustomCryptoKey {

    internal int FAlgorithm;

    /// <summary>
    /// Zero means no key is loaded; IsSecret and ExportSecret both depend on this.
    /// </summary>
    internal uint FHandle;

    internal uint FProv;

    internal uint FKeySpec;

    internal bool FExportable;

    internal int FBits;

    public TElWin32CryptoKey(SBCryptoProv.TElCustomCryptoProvider CryptoProvider) : base(CryptoProvider) {
    }

    public override int Bits {
        get {
            return FBits;
        }
    }

    public override bool IsExportable {
        get {
            return FExportable;
        }
    }

    public override bool IsSecret {
        get {
            return FHandle != 0;
        }
    }

    /// <summary>
    /// The key is destroyed before its context is released, and each handle is zeroed so a second
    /// call does nothing.
    /// </summary>
    private void ReleaseHandles() {
        if (FHandle != 0) {
            SBWinCrypt.__Global.CryptDestroyKey(FHandle);
            FHandle = 0;
        }
        if (FProv != 0) {
            SBWinCrypt.__Global.CryptReleaseContext(FProv, 0);
            FProv = 0;
        }
    }

    /// <summary>
    /// Appends the last Win32 error code to the message, so this must run straight after the
    /// failing call, before another call can change that code.
    /// </summary>
    private static EElWin32CryptoProviderError LastError(string Message) {
        return new EElWin32CryptoProviderError(string.Format("{0} (CryptoAPI error {1})", Message,
            System.Runtime.InteropServices.Marshal.GetLastWin32Error()));
    }

    public override void ImportSecret(byte[] Buffer, int StartIndex, int Size,
        SBRDN.TElRelativeDistinguishedName Params = null) {
        byte[] Key = SBUtils.__Global.CloneBuffer(Buffer, StartIndex, Size);
        byte[] Blob = null;
        int BlobSize = 0;
        // Code 29698 selects key type 2 and every other code selects type 1, the two layouts
        // WriteMSKeyBlob accepts.
        int KeyType = (FAlgorithm == 29698) ? 2 : 1;
        // This first call only measures: with a null Blob it fails and sets BlobSize, and then the
        // buffer is sized and the second call fills it.
        SBMSKeyBlob.__Global.WriteMSKeyBlob(Key, ref Blob, ref BlobSize, KeyType);
        SBUtils.__Global.SetLength(ref Blob, BlobSize);
        if (!SBMSKeyBlob.__Global.WriteMSKeyBlob(Key, ref Blob, ref BlobSize, KeyType)) {
            throw new EElWin32CryptoProviderError("Invalid key material");
        }
        // Any earlier key and context are dropped here, because the new ones are acquired into the
        // same fields.
        ReleaseHandles();
        bool Acquired = false;
        // The AES provider type is the one with the SHA-2 hashes; older systems may lack it.
        if (((TElWin32CryptoProvider)CryptoProvider).TryEnhancedCryptoProvider) {
            Acquired = SBWinCrypt.__Global.CryptAcquireContext(out FProv, null, null,
                SBWinCrypt.__Global.PROV_RSA_AES, SBWinCrypt.__Global.CRYPT_VERIFYCONTEXT) != 0;
        }
        if (!Acquired && (SBWinCrypt.__Global.CryptAcquireContext(out FProv, null, null,
                SBWinCrypt.__Global.PROV_RSA_FULL, SBWinCrypt.__Global.CRYPT_VERIFYCONTEXT) == 0)) {
            // Zeroed so that a failed acquire leaves nothing for ReleaseHandles to free.
            FProv = 0;
            throw LastError("Failed to acquire context");
        }
        if (SBWinCrypt.__Global.CryptImportKey(FProv, Blob, (uint)BlobSize, 0,
                SBWinCrypt.__Global.CRYPT_EXPORTABLE, out FHandle) == 0) {
            FHandle = 0;
            throw LastError("Failed to import secret key");
        }
        // Reads the blob header: an algorithm id of 0x2400 at offset 4 maps to the signature key
        // spec and any other id to key exchange, while offset 12 holds the bit length.
        FKeySpec = (BitConverter.ToUInt32(Blob, 4) == 0x2400) ? SBWinCrypt.__Global.AT_SIGNATURE : SBWinCrypt.__Global.AT_KEYEXCHANGE;
        FBits = BitConverter.ToInt32(Blob, 12);
        FExportable = true;
    }

    public override void ExportSecret(ref byte[] Buffer, int StartIndex, ref int Size,
        SBRDN.TElRelativeDistinguishedName Params = null) {
        uint Len = 0;
        byte[] Blob = null;
        byte[] Key = null;
        int KeySize = 0;
        int KeyBits;
        if (FHandle == 0) {
            throw new EElWin32CryptoProviderError("Failed to export secret key");
        }
        // With a null buffer the call only reports the blob length in Len; the next call fills a
        // buffer of that size.
        if (SBWinCrypt.__Global.CryptExportKey(FHandle, 0, SBWinCrypt.__Global.PRIVATEKEYBLOB, 0, null, ref Len) != 0) {
            SBUtils.__Global.SetLength(ref Blob, (int)Len);
        }
        if ((Blob == null) || (SBWinCrypt.__Global.CryptExportKey(FHandle, 0, SBWinCrypt.__Global.PRIVATEKEYBLOB, 0, Blob, ref Len) == 0)) {
            throw LastError("Failed to export secret key");
        }
        // Same measure-then-fill pattern: the first parse reports the DER size as too small, then
        // Key is sized and parsed again.
        SBMSKeyBlob.__Global.ParseMSKeyBlob(Blob, ref Key, ref KeySize, out KeyBits);
        SBUtils.__Global.SetLength(ref Key, KeySize);
        if (SBMSKeyBlob.__Global.ParseMSKeyBlob(Blob, ref Key, ref KeySize, out KeyBits) != 0) {
            throw new EElWin32CryptoProviderError("Failed to export secret key");
        }
        // A missing or short Buffer gets only the needed size back, without an error, so the
        // caller can size the buffer and call again.
        if ((Buffer == null) || (Size < KeySize)) {
            Size = KeySize;
            return;
        }
        SBUtils.__Global.Move(Key, 0, Buffer, StartIndex, KeySize);
        Size = KeySize;
    }

    /// <summary>
    /// The clone gets its own handles through export and import. A key with no loaded secret clones
    /// as an empty key with the same algorithm.
    /// </summary>
    public override SBCryptoProv.TElCustomCryptoKey Clone(SBRDN.TElRelativeDistinguishedName Params = null) {
        TElWin32CryptoKey Result = new TElWin32CryptoKey(CryptoProvider);
        Result.FAlgorithm = FAlgorithm;
        if (FHandle != 0) {
            byte[] Buf = null;
            int Size = 0;
            // Buf is still null, so this call only sets Size.
            ExportSecret(ref Buf, 0, ref Size, null);
            SBUtils.__Global.SetLength(ref Buf, Size);
            ExportSecret(ref Buf, 0, ref Size, null);
            Result.ImportSecret(Buf, 0, Size, null);
        }
        return Result;
    }

    protected override void Dispose(bool Disposing) {
        ReleaseHandles();
        base.Dispose(Disposing);
    }
}
}
