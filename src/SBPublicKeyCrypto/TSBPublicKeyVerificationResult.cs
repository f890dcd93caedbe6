/*
 * The three outcomes of detached verification, keeping a non-matching signature apart from a check
 * that could not run.
 */
namespace SBPublicKeyCrypto
{
	public enum TSBPublicKeyVerificationResult
	{
		pkvrSuccess,
		pkvrInvalidSignature,
		pkvrFailure
	}
}
