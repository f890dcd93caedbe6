/*
 * Identifies RSA encryption and the RSA-with-hash signature schemes by accepting a fixed set of
 * algorithm codes from the OID lookup. Parameters are written as an ASN.1 NULL. Every code except
 * 0 counts as a signature, and its hash is derived from the signature algorithm code.
 */
using SBASN1Tree;

namespace SBAlgorithmIdentifier
{
	/// <summary>
	/// rsaEncryption (code 0) and the PKCS#1 v1.5 signature algorithms; parameters are NULL.
	/// </summary>
	public class TElRSAAlgorithmIdentifier : TElAlgorithmIdentifier
	{
		public TElRSAAlgorithmIdentifier() : base()
		{
			SetAlgorithm(0);
		}

		internal override bool CheckAlgorithmOID(byte[] OID)
		{
			switch (GetAlgorithmByOID(OID))
			{
				case 0:
				case 1:
				case 2:
				case 3:
				case 7:
				case 8:
				case 9:
				case 10:
				case 13:
					return true;
				default:
					return false;
			}
		}

		internal override void LoadParameters(TElASN1ConstrainedTag Tag)
		{
			// Field 0 is the OID. A second field, when present, must be NULL. Missing parameters
			// are accepted as well.
			if (Tag.Count > 2 || (Tag.Count == 2 && !Tag.GetField(1).CheckType(SBASN1.__Global.SB_ASN1_NULL, false)))
				throw new EElAlgorithmIdentifierError("Invalid algorithm identifier parameters");
		}

		internal override void SaveParameters(TElASN1ConstrainedTag Tag)
		{
			Tag.GetField(Tag.AddField(false)).TagId = SBASN1.__Global.SB_ASN1_NULL;
		}

		internal override bool GetIsSignatureAlgorithm()
		{
			return FAlgorithm != 0;
		}

		internal override int GetSignatureHashAlgorithm()
		{
			return HashAlgorithm;
		}

		public int HashAlgorithm
		{
			get { return SBUtils.__Global.GetHashAlgorithmBySigAlgorithm(FAlgorithm); }
		}
	}
}
