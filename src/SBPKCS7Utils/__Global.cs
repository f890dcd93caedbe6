/*
 * An empty class: it declares no members and holds no state.
 */
namespace SBPKCS7Utils
{
	public class __Global
	{
	}
}
