/*
 * Describes RSA-OAEP encryption. The hash, MGF hash and label are decoded from and encoded to the
 * parameters through the RSA key material's OAEP helpers. If the parameters are missing on load,
 * the constructor's SHA-1 defaults stay in place. The MGF code is passed to neither helper, so it
 * keeps whatever the constructor or the MGF property set.
 */
using SBASN1Tree;
using SBPublicKeyCrypto;

namespace SBAlgorithmIdentifier
{
	/// <summary>
	/// id-RSAES-OAEP with RSAES-OAEP-params (RFC 4055); the label is carried as a string.
	/// </summary>
	public class TElRSAOAEPAlgorithmIdentifier : TElAlgorithmIdentifier
	{
		internal int FHashAlgorithm;
		internal int FMGF;
		internal int FMGFHashAlgorithm;
		internal string FStrLabel;

		public TElRSAOAEPAlgorithmIdentifier() : base()
		{
			SetAlgorithm(12);
			FHashAlgorithm = SBConstants.__Global.SB_ALGORITHM_DGST_SHA1;
			FMGF = 0x201;
			FMGFHashAlgorithm = SBConstants.__Global.SB_ALGORITHM_DGST_SHA1;
			FStrLabel = "";
		}

		internal override bool CheckAlgorithmOID(byte[] OID)
		{
			return SBUtils.__Global.CompareContent(OID, SBConstants.__Global.SB_OID_RSAOAEP);
		}

		internal override void LoadParameters(TElASN1ConstrainedTag Tag)
		{
			if (Tag.Count > 2)
				throw new EElAlgorithmIdentifierError("Invalid algorithm identifier parameters");
			// Two fields mean an OID plus parameters. A single field leaves every setting as it
			// was.
			if (Tag.Count == 2)
			{
				// The parameters field is re-encoded to bytes because the key material parser
				// works on a buffer, offset and length.
				byte[] Params = GetEncoded(Tag.GetField(1));
				// The parser writes the hash, MGF hash and label straight into the fields through
				// ref arguments.
				if (!TElRSAKeyMaterial.MetaClass.Instance.ReadOAEPParams(Params, 0, Params.Length, ref FHashAlgorithm,
					ref FMGFHashAlgorithm, ref FStrLabel))
					throw new EElAlgorithmIdentifierError("Invalid algorithm identifier parameters");
			}
		}

		internal override void SaveParameters(TElASN1ConstrainedTag Tag)
		{
			// Parameters are written on every save, even when they hold the defaults.
			AddEncodedField(Tag, TElRSAKeyMaterial.MetaClass.Instance.WriteOAEPParams(FHashAlgorithm, FMGFHashAlgorithm, FStrLabel));
		}

		public int HashAlgorithm
		{
			get { return FHashAlgorithm; }
			set { FHashAlgorithm = value; }
		}

		public int MGF
		{
			get { return FMGF; }
			set { FMGF = value; }
		}

		public int MGFHashAlgorithm
		{
			get { return FMGFHashAlgorithm; }
			set { FMGFHashAlgorithm = value; }
		}

		public string StrLabel
		{
			get { return FStrLabel; }
			set { FStrLabel = value; }
		}
	}
}
