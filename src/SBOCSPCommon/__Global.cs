/*
 * Holds OID content bytes that the OCSP server writers pass to WriteOID for the nonce and basic
 * response.
 */
using SBUtils;

namespace SBOCSPCommon
{
	public class __Global
	{
		public static readonly TBufferTypeConst SB_OCSP_OID_BASIC_RESPONSE = (TBufferTypeConst)"\u002B\u0006\u0001\u0005\u0005\u0007\u0030\u0001\u0001";
		public static readonly TBufferTypeConst SB_OCSP_OID_NONCE = (TBufferTypeConst)"\u002B\u0006\u0001\u0005\u0005\u0007\u0030\u0001\u0002";
	}
}
