/*
 * Holds static data for a Win32 provider: one settable provider slot, CryptoAPI algorithm
 * identifiers stored as four-byte little-endian arrays, and the OAEP and PSS scheme values taken
 * from SBCryptoProv.
 */
namespace SBCryptoProvWin32 {

public class __Global {
    /// <summary>
    /// It has no initializer, so it stays null until some code assigns a provider, and every reader
    /// must allow for null.
    /// </summary>
    public static SBCryptoProv.TElCustomCryptoProvider Win32CryptoProv;

    // ALG_ID values of wincrypt.h, little-endian
    public static readonly byte[] CALG_RSA_KEYX_ID = new byte[] { 0x00, 0xA4, 0x00, 0x00 };
    public static readonly byte[] CALG_DES_ID = new byte[] { 0x01, 0x66, 0x00, 0x00 };
    public static readonly byte[] CALG_3DES_ID = new byte[] { 0x03, 0x66, 0x00, 0x00 };
    public static readonly byte[] CALG_RC2_ID = new byte[] { 0x02, 0x66, 0x00, 0x00 };
    public static readonly byte[] CALG_RC4_ID = new byte[] { 0x01, 0x68, 0x00, 0x00 };
    public static readonly byte[] CALG_AES_128_ID = new byte[] { 0x0E, 0x66, 0x00, 0x00 };
    public static readonly byte[] CALG_AES_192_ID = new byte[] { 0x0F, 0x66, 0x00, 0x00 };
    public static readonly byte[] CALG_AES_256_ID = new byte[] { 0x10, 0x66, 0x00, 0x00 };

    // The other provider that runs OAEP and PSS compares the scheme property with its own values.
    public static readonly byte[] SB_ALGSCHEME_OAEP = SBCryptoProv.__Global.SB_ALGSCHEME_OAEP;
    public static readonly byte[] SB_ALGSCHEME_PSS = SBCryptoProv.__Global.SB_ALGSCHEME_PSS;
}
}
