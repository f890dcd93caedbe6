/*
 * Empty certificate storage base class with no members of its own.
 */
namespace SBX509
{
	public class TElBaseCertStorage
	{
	}
}
