/*
 * Performs the public-key steps of the CryptoAPI provider for a context: decrypting data and
 * signing a digest the caller supplies. Each routine first checks the context's scheme and hands
 * OAEP or PSS work to separate routines. Otherwise it works directly with the key's CryptoAPI
 * handle and context.
 */
using System.Runtime.InteropServices;

namespace SBCryptoProvWin32 {

public partial class TElWin32CryptoProvider {

    /// <summary>
    /// PKCS#1 decryption runs in the CryptoAPI; OAEP goes to another provider. The CryptoAPI
    /// takes the ciphertext low byte first.
    /// </summary>
    private bool DecryptPKI(TElWin32CryptoContext Ctx, byte[] Buffer, int StartIndex, int Size,
        ref byte[] OutBuffer, int OutStartIndex, ref int OutSize) {
        TElWin32CryptoKey Key;
        byte[] Data;
        uint Len;
        uint Res;
        GCHandle Pin;
        if (SBUtils.__Global.CompareContent(Ctx.FScheme, SBCryptoProvWin32.__Global.SB_ALGSCHEME_OAEP)) {
            return DecryptPKIOAEP(Ctx, Buffer, StartIndex, Size, ref OutBuffer, OutStartIndex, ref OutSize);
        }
        Key = Ctx.FKey as TElWin32CryptoKey;
        // The output must hold a full modulus. A short OutSize gets the key size in bytes back
        // along with false, so a 2048-bit key asks for 256.
        if (OutSize < (Key.Bits >> 3)) {
            OutSize = Key.Bits >> 3;
            return false;
        }
        // Reversing into a new array flips the byte order, and CryptDecrypt then writes its
        // plaintext into this copy rather than into the caller's buffer.
        Data = new byte[Size];
        for (int i = 0; i < Size; i++) {
            Data[i] = Buffer[StartIndex + Size - 1 - i];
        }
        Len = (uint)Size;
        // Pinned so the native call can write into Data while the garbage collector cannot move
        // it.
        Pin = GCHandle.Alloc(Data, GCHandleType.Pinned);
        try {
            // The final flag is set because the whole ciphertext goes in one call. On success, Len
            // shrinks to the plaintext length.
            Res = SBWinCrypt.__Global.CryptDecrypt(Key.FHandle, 0, 1, 0, SBUtils.__Global.UnsafeAddrOfPinnedArrayElement(Pin), ref Len);
        }
        finally {
            Pin.Free();
        }
        if (Res == 0) {
            return false;
        }
        // Len now holds the plaintext length, and that is what OutSize receives.
        SBUtils.__Global.Move(Data, 0, OutBuffer, OutStartIndex, (int)Len);
        OutSize = (int)Len;
        return true;
    }

    /// <summary>
    /// Buffer holds the digest. PKCS#1 signing sets it as the value of a CryptoAPI hash and signs
    /// that; PSS goes to another provider.
    /// </summary>
    private bool SignPKI(TElWin32CryptoContext Ctx, byte[] Buffer, int StartIndex, int Size,
        ref byte[] OutBuffer, int OutStartIndex, ref int OutSize) {
        TElWin32CryptoKey Key;
        uint CALG;
        uint Hash;
        GCHandle Pin = default(GCHandle);
        if (SBUtils.__Global.CompareContent(Ctx.FScheme, SBCryptoProvWin32.__Global.SB_ALGSCHEME_PSS)) {
            return SignPKIPSS(Ctx, Buffer, StartIndex, Size, ref OutBuffer, OutStartIndex, ref OutSize);
        }
        Key = Ctx.FKey as TElWin32CryptoKey;
        // Maps the library's hash codes to CryptoAPI algorithm ids. Any other hash code makes
        // signing return false.
        switch (Ctx.FHashAlgorithm) {
            case 28930: CALG = 0x8003; break;
            case 28929: CALG = 0x8004; break;
            case 28932: CALG = 0x800C; break;
            case 28933: CALG = 0x800D; break;
            case 28934: CALG = 0x800E; break;
            default: return false;
        }
        // The hash object is created in the key's own context, so that key can sign it.
        if (SBWinCrypt.__Global.CryptCreateHash(Key.FProv, CALG, 0, 0, out Hash) == 0) {
            return false;
        }
        try {
            // The caller's digest is set as the hash value instead of hashing data, and the
            // CryptoAPI then signs it as if it had computed it.
            if (SBWinCrypt.__Global.CryptSetHashParam(Hash, SBWinCrypt.__Global.HP_HASHVAL,
                    SBUtils.__Global.CloneBuffer(Buffer, StartIndex, Size), 0) == 0) {
                return false;
            }
            return SignHashNative(Hash, Key.FKeySpec, ref OutBuffer, OutStartIndex, ref OutSize, Ctx, ref Pin);
        }
        finally {
            // The hash is destroyed on every path, including a failed set or a failed signature.
            SBWinCrypt.__Global.CryptDestroyHash(Hash);
        }
    }
}
}
