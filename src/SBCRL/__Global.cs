/*
 * Identifiers of the CRL extensions; the CRL number and delta indicator classes return theirs from
 * GetOID, and setting an OID on them is ignored.
 */
using SBUtils;

namespace SBCRL
{
	public class __Global
	{
		public static readonly TBufferTypeConst SB_OID_EXT_AUTHORITYKEYIDENTIFIER = (TBufferTypeConst)"\u0055\u001D\u0023";
		public static readonly TBufferTypeConst SB_OID_EXT_ISSUERALTERNATIVENAME = (TBufferTypeConst)"\u0055\u001D\u0012";
		public static readonly TBufferTypeConst SB_OID_EXT_CRLNUMBER = (TBufferTypeConst)"\u0055\u001D\u0014";
		public static readonly TBufferTypeConst SB_OID_EXT_DELTACRLINDICATOR = (TBufferTypeConst)"\u0055\u001D\u001B";
	}
}
