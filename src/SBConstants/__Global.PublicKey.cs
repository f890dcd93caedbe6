namespace SBConstants
{
	using SBUtils;

	public partial class __Global
	{
		// id-pSpecified (RFC 4055), the OAEP label source.
		public static readonly TBufferTypeConst SB_OID_OAEP_SRC_SPECIFIED = (TBufferTypeConst)"\u002A\u0086\u0048\u0086\u00F7\u000D\u0001\u0001\u0009";
	}
}
