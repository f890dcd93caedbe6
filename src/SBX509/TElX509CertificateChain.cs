/*
 * Declares a certificate chain class that has no members.
 */
namespace SBX509
{
	public class TElX509CertificateChain
	{
	}
}
