/*
 * Holds the OIDs that the extension classes and reader compare against. Each one is the content
 * bytes of a DER OBJECT IDENTIFIER, without tag or length, which is why SaveToTag can place them
 * directly in an OID field.
 */
using SBUtils;

namespace SBX509Ext
{
	public class __Global
	{
		// RFC 5280 id-ce extensions
		public static readonly TBufferTypeConst SB_CERT_OID_SUBJECT_KEY_IDENTIFIER = (TBufferTypeConst)"\u0055\u001D\u000E";
		/// <summary>
		/// ParseExtension has no branch for this OID, so such an extension lands in the
		/// other-extensions list as a raw TElCustomExtension.
		/// </summary>
		public static readonly TBufferTypeConst SB_CERT_OID_BASIC_CONSTRAINTS = (TBufferTypeConst)"\u0055\u001D\u0013";
		/// <summary>
		/// Returned by the AuthorityKeyIdentifier extension's GetOID and matched by ParseExtension
		/// to choose its parser.
		/// </summary>
		public static readonly TBufferTypeConst SB_CERT_OID_AUTHORITY_KEY_IDENTIFIER = (TBufferTypeConst)"\u0055\u001D\u0023";
		// Netscape certificate extensions, 2.16.840.1.113730.1.x
		public static readonly TBufferTypeConst SB_CERT_OID_NETSCAPE_BASE_URL = (TBufferTypeConst)"\u0060\u0086\u0048\u0001\u0086\u00F8\u0042\u0001\u0002";
		/// <summary>
		/// The entries in this group differ only in their last byte.
		/// </summary>
		public static readonly TBufferTypeConst SB_CERT_OID_NETSCAPE_REVOKE_URL = (TBufferTypeConst)"\u0060\u0086\u0048\u0001\u0086\u00F8\u0042\u0001\u0003";
		public static readonly TBufferTypeConst SB_CERT_OID_NETSCAPE_CA_REVOKE_URL = (TBufferTypeConst)"\u0060\u0086\u0048\u0001\u0086\u00F8\u0042\u0001\u0004";
		public static readonly TBufferTypeConst SB_CERT_OID_NETSCAPE_RENEWAL_URL = (TBufferTypeConst)"\u0060\u0086\u0048\u0001\u0086\u00F8\u0042\u0001\u0007";
		public static readonly TBufferTypeConst SB_CERT_OID_NETSCAPE_CA_POLICY = (TBufferTypeConst)"\u0060\u0086\u0048\u0001\u0086\u00F8\u0042\u0001\u0008";
		public static readonly TBufferTypeConst SB_CERT_OID_NETSCAPE_SERVER_NAME = (TBufferTypeConst)"\u0060\u0086\u0048\u0001\u0086\u00F8\u0042\u0001\u000C";
		public static readonly TBufferTypeConst SB_CERT_OID_NETSCAPE_COMMENT = (TBufferTypeConst)"\u0060\u0086\u0048\u0001\u0086\u00F8\u0042\u0001\u000D";
	}
}
