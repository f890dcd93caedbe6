using static SBASN1.__Global;

namespace SBOCSPClient
{
	/// <summary>
	/// A BasicOCSPResponse (RFC 6960), kept as loaded.
	/// </summary>
	public class TElOCSPResponse
	{
		private byte[] FSource;

		public TElOCSPResponse()
		{
			FSource = SBUtils.__Global.EmptyBuffer;
		}

		/// <summary>
		/// Throws on a buffer that is no basic response. The bytes are copied, as callers reuse
		/// the buffer.
		/// </summary>
		public void Load(byte[] Buffer, int StartIndex, int Size)
		{
			SBASN1Tree.TElASN1ConstrainedTag Tag = new SBASN1Tree.TElASN1ConstrainedTag();
			try
			{
				// tbsResponseData, signatureAlgorithm, signature and the optional [0] certificates.
				if (!Tag.LoadFromBuffer(Buffer, StartIndex, Size) || Tag.Count != 1 || !Tag.GetField(0).CheckType(SB_ASN1_SEQUENCE, true))
					throw new SBUtils.ESecureBlackboxError("Invalid OCSP response");
				SBASN1Tree.TElASN1ConstrainedTag Response = (SBASN1Tree.TElASN1ConstrainedTag)Tag.GetField(0);
				if (Response.Count < 3 || Response.Count > 4 || !Response.GetField(0).CheckType(SB_ASN1_SEQUENCE, true) ||
					!Response.GetField(1).CheckType(SB_ASN1_SEQUENCE, true) || !Response.GetField(2).CheckType(SB_ASN1_BITSTRING, false) ||
					(Response.Count == 4 && !Response.GetField(3).CheckType(SB_ASN1_A0, true)))
					throw new SBUtils.ESecureBlackboxError("Invalid OCSP response");
				FSource = SBUtils.__Global.CloneBuffer(Buffer, StartIndex, Size);
			}
			finally
			{
				object TempObj = Tag;
				SBUtils.__Global.FreeAndNil(ref TempObj);
			}
		}

		public bool Save(ref byte[] Buffer, int StartIndex, ref int Size)
		{
			if (Size < FSource.Length)
			{
				Size = FSource.Length;
				return false;
			}
			Size = FSource.Length;
			SBUtils.__Global.Move(FSource, 0, Buffer, StartIndex, Size);
			return true;
		}
	}
}
