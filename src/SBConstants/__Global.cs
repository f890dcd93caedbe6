/*
 * Shared algorithm constants: five digest algorithm ids and an unknown marker as int constants,
 * plus object identifiers as byte-string values grouped by use. The class is partial, and its
 * other part holds the OAEP label source identifier, so both parts form one __Global. Many
 * identifiers are prefixes of others, or differ from a neighbour only in their final byte, so any
 * lookup must compare whole values of equal length. The int constants are copied into the code
 * that uses them at compile time, while the readonly fields are read at run time.
 */
namespace SBConstants
{
	using SBUtils;

	public partial class __Global
	{
		/// <summary>
		/// These ids are neither consecutive nor ordered by digest size. SHA224 is 28935, above
		/// SHA512 at 28934, and 28930 and 28931 do not appear. A range test of 28929..28934 for
		/// SHA-1 through SHA-512 would therefore leave out SHA224.
		/// </summary>
		public const int SB_ALGORITHM_DGST_SHA1 = 28929;
		public const int SB_ALGORITHM_DGST_SHA224 = 28935;
		public const int SB_ALGORITHM_DGST_SHA256 = 28932;
		public const int SB_ALGORITHM_DGST_SHA384 = 28933;
		public const int SB_ALGORITHM_DGST_SHA512 = 28934;
		/// <summary>
		/// 32767 lies outside the 28929..28935 span of the digest ids, so it never equals any of
		/// them.
		/// </summary>
		public const int SB_ALGORITHM_UNKNOWN = 32767;

		// Object identifiers are kept as the content octets of their DER encoding.
		// PBE (PKCS#5, PKCS#12)
		public static readonly TBufferTypeConst SB_OID_PBE_SHA1_RC4_128 = (TBufferTypeConst)"\u002A\u0086\u0048\u0086\u00F7\u000D\u0001\u000C\u0001\u0001";
		/// <summary>
		/// The five PKCS#12 entries share every byte but the last (1, 2, 3, 5, 6), so only the
		/// final byte tells them apart.
		/// </summary>
		public static readonly TBufferTypeConst SB_OID_PBE_SHA1_RC4_40 = (TBufferTypeConst)"\u002A\u0086\u0048\u0086\u00F7\u000D\u0001\u000C\u0001\u0002";
		public static readonly TBufferTypeConst SB_OID_PBE_SHA1_3DES = (TBufferTypeConst)"\u002A\u0086\u0048\u0086\u00F7\u000D\u0001\u000C\u0001\u0003";
		public static readonly TBufferTypeConst SB_OID_PBE_SHA1_RC2_128 = (TBufferTypeConst)"\u002A\u0086\u0048\u0086\u00F7\u000D\u0001\u000C\u0001\u0005";
		public static readonly TBufferTypeConst SB_OID_PBE_SHA1_RC2_40 = (TBufferTypeConst)"\u002A\u0086\u0048\u0086\u00F7\u000D\u0001\u000C\u0001\u0006";
		/// <summary>
		/// The PKCS#5 entries, through SB_OID_PBKDF2, are one byte shorter than the PKCS#12 ones
		/// and also differ only in their final byte. MD2_DES ends in 1 and MD5_DES in 3, so the
		/// listed order is not byte order.
		/// </summary>
		public static readonly TBufferTypeConst SB_OID_PBE_MD2_DES = (TBufferTypeConst)"\u002A\u0086\u0048\u0086\u00F7\u000D\u0001\u0005\u0001";
		public static readonly TBufferTypeConst SB_OID_PBE_MD2_RC2 = (TBufferTypeConst)"\u002A\u0086\u0048\u0086\u00F7\u000D\u0001\u0005\u0004";
		public static readonly TBufferTypeConst SB_OID_PBE_MD5_DES = (TBufferTypeConst)"\u002A\u0086\u0048\u0086\u00F7\u000D\u0001\u0005\u0003";
		public static readonly TBufferTypeConst SB_OID_PBE_MD5_RC2 = (TBufferTypeConst)"\u002A\u0086\u0048\u0086\u00F7\u000D\u0001\u0005\u0006";
		public static readonly TBufferTypeConst SB_OID_PBE_SHA1_DES = (TBufferTypeConst)"\u002A\u0086\u0048\u0086\u00F7\u000D\u0001\u0005\u000A";
		public static readonly TBufferTypeConst SB_OID_PBE_SHA1_RC2 = (TBufferTypeConst)"\u002A\u0086\u0048\u0086\u00F7\u000D\u0001\u0005\u000B";
		public static readonly TBufferTypeConst SB_OID_PBES2 = (TBufferTypeConst)"\u002A\u0086\u0048\u0086\u00F7\u000D\u0001\u0005\u000D";
		public static readonly TBufferTypeConst SB_OID_PBKDF2 = (TBufferTypeConst)"\u002A\u0086\u0048\u0086\u00F7\u000D\u0001\u0005\u000C";

		// Public-key algorithms
		public static readonly TBufferTypeConst SB_OID_RSAENCRYPTION = (TBufferTypeConst)"\u002A\u0086\u0048\u0086\u00F7\u000D\u0001\u0001\u0001";
		/// <summary>
		/// This shares no leading bytes with SB_OID_RSAENCRYPTION, so a match on one never matches
		/// the other.
		/// </summary>
		public static readonly TBufferTypeConst SB_OID_EA_RSA = (TBufferTypeConst)"\u0055\u0008\u0001\u0001";
		public static readonly TBufferTypeConst SB_OID_DSA = (TBufferTypeConst)"\u002A\u0086\u0048\u00CE\u0038\u0004\u0001";
		/// <summary>
		/// This is a different byte string from SB_OID_DSA under a related name; each matches only
		/// itself.
		/// </summary>
		public static readonly TBufferTypeConst SB_OID_DSA_ALT = (TBufferTypeConst)"\u002B\u000E\u0003\u0002\u000C";
		public static readonly TBufferTypeConst SB_OID_DH = (TBufferTypeConst)"\u002A\u0086\u0048\u00CE\u003E\u0002\u0001";
		public static readonly TBufferTypeConst SB_OID_RSAPSS = (TBufferTypeConst)"\u002A\u0086\u0048\u0086\u00F7\u000D\u0001\u0001\u000A";
		public static readonly TBufferTypeConst SB_OID_RSAOAEP = (TBufferTypeConst)"\u002A\u0086\u0048\u0086\u00F7\u000D\u0001\u0001\u0007";
		public static readonly TBufferTypeConst SB_OID_MGF1 = (TBufferTypeConst)"\u002A\u0086\u0048\u0086\u00F7\u000D\u0001\u0001\u0008";
		public static readonly TBufferTypeConst SB_OID_EC_KEY = (TBufferTypeConst)"\u002A\u0086\u0048\u00CE\u003D\u0002\u0001";

		// Signature algorithms
		public static readonly TBufferTypeConst SB_OID_MD2_RSAENCRYPTION = (TBufferTypeConst)"\u002A\u0086\u0048\u0086\u00F7\u000D\u0001\u0001\u0002";
		public static readonly TBufferTypeConst SB_OID_MD5_RSAENCRYPTION = (TBufferTypeConst)"\u002A\u0086\u0048\u0086\u00F7\u000D\u0001\u0001\u0004";
		public static readonly TBufferTypeConst SB_OID_SHA1_RSAENCRYPTION = (TBufferTypeConst)"\u002A\u0086\u0048\u0086\u00F7\u000D\u0001\u0001\u0005";
		/// <summary>
		/// This is a separate value from SB_OID_SHA1_RSAENCRYPTION, with a different prefix and
		/// length.
		/// </summary>
		public static readonly TBufferTypeConst SB_OID_SHA1_RSAENCRYPTION2 = (TBufferTypeConst)"\u002B\u000E\u0003\u0002\u001D";
		public static readonly TBufferTypeConst SB_OID_SHA224_RSAENCRYPTION = (TBufferTypeConst)"\u002A\u0086\u0048\u0086\u00F7\u000D\u0001\u0001\u000E";
		public static readonly TBufferTypeConst SB_OID_SHA256_RSAENCRYPTION = (TBufferTypeConst)"\u002A\u0086\u0048\u0086\u00F7\u000D\u0001\u0001\u000B";
		public static readonly TBufferTypeConst SB_OID_SHA384_RSAENCRYPTION = (TBufferTypeConst)"\u002A\u0086\u0048\u0086\u00F7\u000D\u0001\u0001\u000C";
		public static readonly TBufferTypeConst SB_OID_SHA512_RSAENCRYPTION = (TBufferTypeConst)"\u002A\u0086\u0048\u0086\u00F7\u000D\u0001\u0001\u000D";
		public static readonly TBufferTypeConst SB_OID_SHA1_DSA = (TBufferTypeConst)"\u002A\u0086\u0048\u00CE\u0038\u0004\u0003";
		/// <summary>
		/// This is distinct from SB_OID_SHA1_DSA in prefix and length; neither matches the other.
		/// </summary>
		public static readonly TBufferTypeConst SB_OID_DSA_SHA1_ALT = (TBufferTypeConst)"\u002B\u000E\u0003\u0002\u001B";
		public static readonly TBufferTypeConst SB_OID_RSASIGNATURE_RIPEMD160 = (TBufferTypeConst)"\u002B\u0024\u0003\u0003\u0001\u0002";
		public static readonly TBufferTypeConst SB_OID_ECDSA_SHA1 = (TBufferTypeConst)"\u002A\u0086\u0048\u00CE\u003D\u0004\u0001";
		public static readonly TBufferTypeConst SB_OID_ECDSA_RECOMMENDED = (TBufferTypeConst)"\u002A\u0086\u0048\u00CE\u003D\u0004\u0002";
		/// <summary>
		/// These bytes form the whole leading part of the four ECDSA_SHA224..SHA512 values below,
		/// so a prefix match against this value would also accept those.
		/// </summary>
		public static readonly TBufferTypeConst SB_OID_ECDSA_SPECIFIED = (TBufferTypeConst)"\u002A\u0086\u0048\u00CE\u003D\u0004\u0003";
		/// <summary>
		/// Each of these four is SB_OID_ECDSA_SPECIFIED with one byte appended, 1 to 4 in listed
		/// order.
		/// </summary>
		public static readonly TBufferTypeConst SB_OID_ECDSA_SHA224 = (TBufferTypeConst)"\u002A\u0086\u0048\u00CE\u003D\u0004\u0003\u0001";
		public static readonly TBufferTypeConst SB_OID_ECDSA_SHA256 = (TBufferTypeConst)"\u002A\u0086\u0048\u00CE\u003D\u0004\u0003\u0002";
		public static readonly TBufferTypeConst SB_OID_ECDSA_SHA384 = (TBufferTypeConst)"\u002A\u0086\u0048\u00CE\u003D\u0004\u0003\u0003";
		public static readonly TBufferTypeConst SB_OID_ECDSA_SHA512 = (TBufferTypeConst)"\u002A\u0086\u0048\u00CE\u003D\u0004\u0003\u0004";

		// Ciphers
		public static readonly TBufferTypeConst SB_OID_RC4 = (TBufferTypeConst)"\u002A\u0086\u0048\u0086\u00F7\u000D\u0003\u0004";
		public static readonly TBufferTypeConst SB_OID_RC2_CBC = (TBufferTypeConst)"\u002A\u0086\u0048\u0086\u00F7\u000D\u0003\u0002";
		public static readonly TBufferTypeConst SB_OID_DES_EDE3_CBC = (TBufferTypeConst)"\u002A\u0086\u0048\u0086\u00F7\u000D\u0003\u0007";
		public static readonly TBufferTypeConst SB_OID_DES_CBC = (TBufferTypeConst)"\u002B\u000E\u0003\u0002\u0007";
		/// <summary>
		/// The three AES sizes differ only in their final byte (0x02, 0x16, 0x2A).
		/// </summary>
		public static readonly TBufferTypeConst SB_OID_AES128_CBC = (TBufferTypeConst)"\u0060\u0086\u0048\u0001\u0065\u0003\u0004\u0001\u0002";
		public static readonly TBufferTypeConst SB_OID_AES192_CBC = (TBufferTypeConst)"\u0060\u0086\u0048\u0001\u0065\u0003\u0004\u0001\u0016";
		public static readonly TBufferTypeConst SB_OID_AES256_CBC = (TBufferTypeConst)"\u0060\u0086\u0048\u0001\u0065\u0003\u0004\u0001\u002A";
		/// <summary>
		/// The three Camellia values share their first ten bytes and end in 2, 3 and 4.
		/// </summary>
		public static readonly TBufferTypeConst SB_OID_CAMELLIA128_CBC = (TBufferTypeConst)"\u002A\u0083\u0008\u008C\u009A\u004B\u003D\u0001\u0001\u0001\u0002";
		public static readonly TBufferTypeConst SB_OID_CAMELLIA192_CBC = (TBufferTypeConst)"\u002A\u0083\u0008\u008C\u009A\u004B\u003D\u0001\u0001\u0001\u0003";
		public static readonly TBufferTypeConst SB_OID_CAMELLIA256_CBC = (TBufferTypeConst)"\u002A\u0083\u0008\u008C\u009A\u004B\u003D\u0001\u0001\u0001\u0004";
		/// <summary>
		/// The Serpent values end in the same three bytes as the AES ones, so the final byte alone
		/// cannot tell the cipher families apart.
		/// </summary>
		public static readonly TBufferTypeConst SB_OID_SERPENT128_CBC = (TBufferTypeConst)"\u002B\u0006\u0001\u0004\u0001\u00DA\u0047\u000D\u0002\u0002";
		public static readonly TBufferTypeConst SB_OID_SERPENT192_CBC = (TBufferTypeConst)"\u002B\u0006\u0001\u0004\u0001\u00DA\u0047\u000D\u0002\u0016";
		public static readonly TBufferTypeConst SB_OID_SERPENT256_CBC = (TBufferTypeConst)"\u002B\u0006\u0001\u0004\u0001\u00DA\u0047\u000D\u0002\u002A";
		public static readonly TBufferTypeConst SB_OID_CAST5_CBC = (TBufferTypeConst)"\u002A\u0086\u0048\u0086\u00F6\u007D\u0007\u0042\u000A";
		public static readonly TBufferTypeConst SB_OID_BLOWFISH_CBC = (TBufferTypeConst)"\u002B\u0006\u0001\u0004\u0001\u0097\u0055\u0001\u0002";
		public static readonly TBufferTypeConst SB_OID_SEED = (TBufferTypeConst)"\u002A\u0083\u001A\u008C\u009A\u0044\u0001\u0004";
		public static readonly TBufferTypeConst SB_OID_RABBIT = (TBufferTypeConst)"";

		// Hashes and MACs
		public static readonly TBufferTypeConst SB_OID_SHA1 = (TBufferTypeConst)"\u002B\u000E\u0003\u0002\u001A";
		/// <summary>
		/// MD2, MD4, MD5 and the five PKCS HMAC values below share all bytes but the last. A table
		/// keyed on that byte alone would mix digests and MACs.
		/// </summary>
		public static readonly TBufferTypeConst SB_OID_MD2 = (TBufferTypeConst)"\u002A\u0086\u0048\u0086\u00F7\u000D\u0002\u0002";
		public static readonly TBufferTypeConst SB_OID_MD4 = (TBufferTypeConst)"\u002A\u0086\u0048\u0086\u00F7\u000D\u0002\u0004";
		public static readonly TBufferTypeConst SB_OID_MD5 = (TBufferTypeConst)"\u002A\u0086\u0048\u0086\u00F7\u000D\u0002\u0005";
		/// <summary>
		/// The SHA-2 values differ only in the last byte. SHA224 ends in 4, while SHA256, SHA384
		/// and SHA512 end in 1, 2 and 3.
		/// </summary>
		public static readonly TBufferTypeConst SB_OID_SHA224 = (TBufferTypeConst)"\u0060\u0086\u0048\u0001\u0065\u0003\u0004\u0002\u0004";
		public static readonly TBufferTypeConst SB_OID_SHA256 = (TBufferTypeConst)"\u0060\u0086\u0048\u0001\u0065\u0003\u0004\u0002\u0001";
		public static readonly TBufferTypeConst SB_OID_SHA384 = (TBufferTypeConst)"\u0060\u0086\u0048\u0001\u0065\u0003\u0004\u0002\u0002";
		public static readonly TBufferTypeConst SB_OID_SHA512 = (TBufferTypeConst)"\u0060\u0086\u0048\u0001\u0065\u0003\u0004\u0002\u0003";
		public static readonly TBufferTypeConst SB_OID_RIPEMD160 = (TBufferTypeConst)"\u002B\u0024\u0003\u0002\u0001";
		/// <summary>
		/// SB_OID_HMACSHA1 and SB_OID_HMACSHA1_PKCS are two unrelated byte strings named for the
		/// same MAC; each matches only itself.
		/// </summary>
		public static readonly TBufferTypeConst SB_OID_HMACSHA1 = (TBufferTypeConst)"\u002B\u0006\u0001\u0005\u0005\u0008\u0001\u0002";
		public static readonly TBufferTypeConst SB_OID_HMACSHA1_PKCS = (TBufferTypeConst)"\u002A\u0086\u0048\u0086\u00F7\u000D\u0002\u0007";
		public static readonly TBufferTypeConst SB_OID_HMACSHA224 = (TBufferTypeConst)"\u002A\u0086\u0048\u0086\u00F7\u000D\u0002\u0008";
		public static readonly TBufferTypeConst SB_OID_HMACSHA256 = (TBufferTypeConst)"\u002A\u0086\u0048\u0086\u00F7\u000D\u0002\u0009";
		public static readonly TBufferTypeConst SB_OID_HMACSHA384 = (TBufferTypeConst)"\u002A\u0086\u0048\u0086\u00F7\u000D\u0002\u000A";
		public static readonly TBufferTypeConst SB_OID_HMACSHA512 = (TBufferTypeConst)"\u002A\u0086\u0048\u0086\u00F7\u000D\u0002\u000B";
		public static readonly TBufferTypeConst SB_OID_SSL3 = (TBufferTypeConst)"";
		public static readonly TBufferTypeConst SB_OID_UMAC32 = (TBufferTypeConst)"";
		public static readonly TBufferTypeConst SB_OID_UMAC64 = (TBufferTypeConst)"";
		public static readonly TBufferTypeConst SB_OID_UMAC96 = (TBufferTypeConst)"";
		public static readonly TBufferTypeConst SB_OID_UMAC128 = (TBufferTypeConst)"";

		// Named curves and EC field types
		public static readonly TBufferTypeConst SB_OID_EC_SECP192R1 = (TBufferTypeConst)"\u002A\u0086\u0048\u00CE\u003D\u0003\u0001\u0001";
		/// <summary>
		/// The curves use two prefixes. SECP192R1 and SECP256R1 are eight-byte values sharing one
		/// prefix, while SECP224R1, SECP384R1 and SECP521R1 share a five-byte form ending in 0x21,
		/// 0x22 and 0x23.
		/// </summary>
		public static readonly TBufferTypeConst SB_OID_EC_SECP224R1 = (TBufferTypeConst)"\u002B\u0081\u0004\u0000\u0021";
		public static readonly TBufferTypeConst SB_OID_EC_SECP256R1 = (TBufferTypeConst)"\u002A\u0086\u0048\u00CE\u003D\u0003\u0001\u0007";
		public static readonly TBufferTypeConst SB_OID_EC_SECP384R1 = (TBufferTypeConst)"\u002B\u0081\u0004\u0000\u0022";
		public static readonly TBufferTypeConst SB_OID_EC_SECP521R1 = (TBufferTypeConst)"\u002B\u0081\u0004\u0000\u0023";
		/// <summary>
		/// SB_OID_FLD_TYPE_F2M is the leading part of the three basis values below, each of which
		/// appends two more bytes.
		/// </summary>
		public static readonly TBufferTypeConst SB_OID_FLD_TYPE_FP = (TBufferTypeConst)"\u002A\u0086\u0048\u00CE\u003D\u0001\u0001";
		public static readonly TBufferTypeConst SB_OID_FLD_TYPE_F2M = (TBufferTypeConst)"\u002A\u0086\u0048\u00CE\u003D\u0001\u0002";
		/// <summary>
		/// The three basis values differ only in their final byte, 1 to 3.
		/// </summary>
		public static readonly TBufferTypeConst SB_OID_FLD_BASIS_N = (TBufferTypeConst)"\u002A\u0086\u0048\u00CE\u003D\u0001\u0002\u0003\u0001";
		public static readonly TBufferTypeConst SB_OID_FLD_BASIS_T = (TBufferTypeConst)"\u002A\u0086\u0048\u00CE\u003D\u0001\u0002\u0003\u0002";
		public static readonly TBufferTypeConst SB_OID_FLD_BASIS_P = (TBufferTypeConst)"\u002A\u0086\u0048\u00CE\u003D\u0001\u0002\u0003\u0003";

		// Content types and attributes
		public static readonly TBufferTypeConst SB_OID_CONTENT_HINTS = (TBufferTypeConst)"\u002A\u0086\u0048\u0086\u00F7\u000D\u0001\u0009\u0010\u0002\u0004";
		/// <summary>
		/// These three values and SB_OID_CONTENT_HINTS share all but the final byte.
		/// SB_OID_PWRI_KEK has the same length but also differs one byte earlier.
		/// </summary>
		public static readonly TBufferTypeConst SB_OID_CERTIFICATE_REFS = (TBufferTypeConst)"\u002A\u0086\u0048\u0086\u00F7\u000D\u0001\u0009\u0010\u0002\u0015";
		public static readonly TBufferTypeConst SB_OID_REVOCATION_REFS = (TBufferTypeConst)"\u002A\u0086\u0048\u0086\u00F7\u000D\u0001\u0009\u0010\u0002\u0016";
		public static readonly TBufferTypeConst SB_OID_REVOCATION_VALUES = (TBufferTypeConst)"\u002A\u0086\u0048\u0086\u00F7\u000D\u0001\u0009\u0010\u0002\u0018";
		public static readonly TBufferTypeConst SB_OID_DATA = (TBufferTypeConst)"\u002A\u0086\u0048\u0086\u00F7\u000D\u0001\u0007\u0001";
		public static readonly TBufferTypeConst SB_OID_PWRI_KEK = (TBufferTypeConst)"\u002A\u0086\u0048\u0086\u00F7\u000D\u0001\u0009\u0010\u0003\u0009";
		public static readonly TBufferTypeConst SB_OID_PKCS15 = (TBufferTypeConst)"\u002A\u0086\u0048\u0086\u00F7\u000D\u0001\u000F\u0003\u0001";
		public static readonly TBufferTypeConst SB_OID_CERT_EXTENSIONS = (TBufferTypeConst)"\u002A\u0086\u0048\u0086\u00F7\u000D\u0001\u0009\u000E";
		/// <summary>
		/// This is a different byte string from SB_OID_CERT_EXTENSIONS under a related name;
		/// neither matches the other.
		/// </summary>
		public static readonly TBufferTypeConst SB_OID_CERT_EXTENSIONS_MS = (TBufferTypeConst)"\u002B\u0006\u0001\u0004\u0001\u0082\u0037\u0002\u0001\u000E";

		// Policy qualifiers
		public static readonly TBufferTypeConst SB_POLQUAL_CPSURI = (TBufferTypeConst)"\u002B\u0006\u0001\u0005\u0005\u0007\u0002\u0001";
		/// <summary>
		/// The two qualifier values differ only in their final byte.
		/// </summary>
		public static readonly TBufferTypeConst SB_POLQUAL_USERNOTICE = (TBufferTypeConst)"\u002B\u0006\u0001\u0005\u0005\u0007\u0002\u0002";

		public static readonly TBufferTypeConst SB_OID_IDENTITY = (TBufferTypeConst)"";
	}
}
