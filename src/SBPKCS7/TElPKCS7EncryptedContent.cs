/*
 * An empty class: it declares no members and holds no state.
 */
namespace SBPKCS7
{
	public class TElPKCS7EncryptedContent
	{
	}
}
