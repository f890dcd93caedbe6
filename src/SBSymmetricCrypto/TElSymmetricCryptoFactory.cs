/*
 * Creates symmetric crypto objects and answers capability queries. It uses the assigned
 * CryptoProvider when one is set and otherwise asks the global provider manager. Creation first
 * picks a provider, then checks that the provider supports the algorithm in the converted mode,
 * and returns null when it does not. The support queries pass mode value 0 and an empty parameter
 * buffer.
 */
using System.Runtime.InteropServices;
using SBCryptoProv;

namespace SBSymmetricCrypto
{
[StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
public class TElSymmetricCryptoFactory
{
    /// <summary>
    /// Null by default, which sends every lookup to the provider manager.
    /// </summary>
    private TElCustomCryptoProvider FCryptoProvider;

    public TElSymmetricCryptoFactory()
    {
    }

    /// <summary>
    /// The OID form passes an empty parameter buffer along with the OID. The mode is converted once
    /// for the provider lookup and again for the support check.
    /// </summary>
    public TElSymmetricCrypto CreateInstance(byte[] OID, TSBSymmetricCryptoMode Mode = TSBSymmetricCryptoMode.cmDefault)
    {
        TElCustomCryptoProvider Provider;
        if (FCryptoProvider != null)
            Provider = FCryptoProvider;
        else
            Provider = SBCryptoProvManager.__Global.CryptoProviderManager().GetSuitableProvider(OID, SBUtils.__Global.EmptyBuffer, __Global.ConvertSymmetricCryptoMode(Mode));

        // An unsupported algorithm yields null rather than an exception, so callers must test the
        // result.
        if (Provider.IsAlgorithmSupported(OID, SBUtils.__Global.EmptyBuffer, __Global.ConvertSymmetricCryptoMode(Mode)))
            return new TElSymmetricCrypto(OID, Mode, FCryptoProvider);
        else
            return null;
    }

    /// <summary>
    /// Same flow as the OID overload, keyed by an integer algorithm code and with no parameter
    /// buffer.
    /// </summary>
    public TElSymmetricCrypto CreateInstance(int Alg, TSBSymmetricCryptoMode Mode = TSBSymmetricCryptoMode.cmDefault)
    {
        TElCustomCryptoProvider Provider;
        if (FCryptoProvider != null)
            Provider = FCryptoProvider;
        else
            Provider = SBCryptoProvManager.__Global.CryptoProviderManager().GetSuitableProvider(Alg, __Global.ConvertSymmetricCryptoMode(Mode));

        if (Provider.IsAlgorithmSupported(Alg, __Global.ConvertSymmetricCryptoMode(Mode)))
            return new TElSymmetricCrypto(Alg, Mode, FCryptoProvider);
        else
            return null;
    }

    /// <summary>
    /// Passes mode value 0 instead of a converted TSBSymmetricCryptoMode.
    /// </summary>
    public bool IsAlgorithmSupported(byte[] OID)
    {
        if (FCryptoProvider != null)
            return FCryptoProvider.IsAlgorithmSupported(OID, SBUtils.__Global.EmptyBuffer, 0);
        else
            return SBCryptoProvManager.__Global.CryptoProviderManager().IsAlgorithmSupported(OID, SBUtils.__Global.EmptyBuffer, 0);
    }

    public bool IsAlgorithmSupported(int Alg)
    {
        if (FCryptoProvider != null)
            return FCryptoProvider.IsAlgorithmSupported(Alg, 0);
        else
            return SBCryptoProvManager.__Global.CryptoProviderManager().IsAlgorithmSupported(Alg, 0);
    }

    /// <summary>
    /// Reads the default key size and block size properties from the chosen provider and converts
    /// each buffer to an integer. It returns true in every case, so the result carries no failure
    /// signal.
    /// </summary>
    public bool GetDefaultKeyAndBlockLengths(int Alg, ref int KeyLen, ref int BlockLen)
    {
        TElCustomCryptoProvider Provider;
        if (FCryptoProvider != null)
            Provider = FCryptoProvider;
        else
            Provider = SBCryptoProvManager.__Global.CryptoProviderManager().GetSuitableProvider(Alg, 0);

        KeyLen = SBCryptoProvUtils.__Global.GetIntegerPropFromBuffer(Provider.GetAlgorithmProperty(Alg, 0, SBCryptoProv.__Global.SB_ALGPROP_DEFAULT_KEY_SIZE), 0);
        BlockLen = SBCryptoProvUtils.__Global.GetIntegerPropFromBuffer(Provider.GetAlgorithmProperty(Alg, 0, SBCryptoProv.__Global.SB_ALGPROP_BLOCK_SIZE), 0);
        return true;
    }

    /// <summary>
    /// OID counterpart of the overload above, using an empty parameter buffer and mode value 0.
    /// </summary>
    public bool GetDefaultKeyAndBlockLengths(byte[] OID, ref int KeyLen, ref int BlockLen)
    {
        TElCustomCryptoProvider Provider;
        if (FCryptoProvider != null)
            Provider = FCryptoProvider;
        else
        {
            Provider = SBCryptoProvManager.__Global.CryptoProviderManager().GetSuitableProvider(OID, SBUtils.__Global.EmptyBuffer, 0);
        }

        KeyLen = SBCryptoProvUtils.__Global.GetIntegerPropFromBuffer(Provider.GetAlgorithmProperty(OID, SBUtils.__Global.EmptyBuffer, 0, SBCryptoProv.__Global.SB_ALGPROP_DEFAULT_KEY_SIZE), 0);
        BlockLen = SBCryptoProvUtils.__Global.GetIntegerPropFromBuffer(Provider.GetAlgorithmProperty(OID, SBUtils.__Global.EmptyBuffer, 0, SBCryptoProv.__Global.SB_ALGPROP_BLOCK_SIZE), 0);

        return true;
    }
    
    /// <summary>
    /// Assigning a provider sends creation and queries to it, and assigning null returns them to
    /// the manager.
    /// </summary>
    public TElCustomCryptoProvider CryptoProvider
    {
        get { return FCryptoProvider; }
        set { FCryptoProvider = value; }
    }
}
}
