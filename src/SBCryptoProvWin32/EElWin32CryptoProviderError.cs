/*
 * Error raised by the CryptoAPI provider code, passing a message and an optional numeric code to
 * the base error.
 */
namespace SBCryptoProvWin32 {

public class EElWin32CryptoProviderError : SBCryptoProv.EElCryptoProviderError {
    public EElWin32CryptoProviderError(string Message) : base(Message) {
    }

    public EElWin32CryptoProviderError(string Message, int Code, int Fake = 0) : base(Message, Code, Fake) {
    }
}
}
