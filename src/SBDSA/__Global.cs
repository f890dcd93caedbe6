namespace SBDSA
{
	public class __Global
	{
		/// <summary>
		/// DER SEQUENCE{INTEGER r, INTEGER s} of the unsigned big-endian R and S. A short or null
		/// Blob gets the needed Size and false, and is left as it is.
		/// </summary>
		public static bool EncodeSignature(byte[] R, byte[] S, ref byte[] Blob, ref int Size)
		{
			byte[] Encoded = SBASN1.__Global.WriteSequence(new byte[][] { SBASN1.__Global.WriteInteger(R, SBASN1.__Global.SB_ASN1_INTEGER),
				SBASN1.__Global.WriteInteger(S, SBASN1.__Global.SB_ASN1_INTEGER) });
			return SBPublicKeyCrypto.TElPublicKeyMaterial.WriteBuffer(Encoded, ref Blob, 0, ref Size);
		}
	}
}
