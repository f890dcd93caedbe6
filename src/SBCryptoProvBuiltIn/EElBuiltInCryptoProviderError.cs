/*
 * Exception raised by the built-in provider and its symmetric ciphers; both constructors pass
 * their arguments straight to EElCryptoProviderError.
 */
using System.Runtime.InteropServices;

namespace SBCryptoProvBuiltIn {
[StructLayout(LayoutKind.Auto, CharSet=CharSet.Auto)]
public class EElBuiltInCryptoProviderError : SBCryptoProv.EElCryptoProviderError
{
	public EElBuiltInCryptoProviderError(string Message) : base(Message)
	{
	}
	
	public EElBuiltInCryptoProviderError(string Message, int Code, [System.Runtime.InteropServices.DefaultParameterValue(0)]  int Fake) : base(Message,Code,Fake)
	{
	}
}
}
