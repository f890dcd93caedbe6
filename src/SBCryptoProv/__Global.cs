/*
 * Byte-string identifiers for algorithm, context and provider properties and for algorithm
 * schemes, which the code matches against property-list OIDs and scheme values.
 */
namespace SBCryptoProv
{
	/// <summary>
	/// Property ids are compared by content only, so any distinct byte strings serve.
	/// </summary>
	public class __Global
	{
		/// <summary>
		/// GetAlgorithmProperty answers these two with the symmetric class's default key and block
		/// lengths in bytes.
		/// </summary>
		public static readonly byte[] SB_ALGPROP_DEFAULT_KEY_SIZE = new byte[] { 1, 1 };
		public static readonly byte[] SB_ALGPROP_BLOCK_SIZE = new byte[] { 1, 2 };

		public static readonly byte[] SB_CTXPROP_USE_ALGORITHM_PREFIX = new byte[] { 2, 1 };
		public static readonly byte[] SB_CTXPROP_HASH_ALGORITHM = new byte[] { 2, 2 };
		public static readonly byte[] SB_CTXPROP_INPUT_IS_HASH = new byte[] { 2, 3 };
		public static readonly byte[] SB_CTXPROP_HASH_FUNC_OID = new byte[] { 2, 4 };
		public static readonly byte[] SB_CTXPROP_ALGORITHM_SCHEME = new byte[] { 2, 5 };
		public static readonly byte[] SB_CTXPROP_PADDING_TYPE = new byte[] { 2, 6 };

		public static readonly byte[] SB_PROVPROP_WINDOW_HANDLE = new byte[] { 3, 1 };

		/// <summary>
		/// A context's scheme is compared with these: OAEP picks OAEP decryption and PSS picks PSS
		/// signing; anything else gets PKCS#1 v1.5.
		/// </summary>
		public static readonly byte[] SB_ALGSCHEME_OAEP = new byte[] { 4, 1 };
		public static readonly byte[] SB_ALGSCHEME_PSS = new byte[] { 4, 2 };
	}
}
