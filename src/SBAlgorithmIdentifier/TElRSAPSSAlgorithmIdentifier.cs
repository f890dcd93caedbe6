/*
 * Describes RSA-PSS signatures. The hash, salt size, MGF, MGF hash and trailer field are decoded
 * from and encoded to the parameters through the RSA key material's PSS helpers. The constructor's
 * values stand when the parameters are absent. The object always reports itself as a signature
 * algorithm, and its signature hash is the configured hash.
 */
using SBASN1Tree;
using SBPublicKeyCrypto;

namespace SBAlgorithmIdentifier
{
	/// <summary>
	/// id-RSASSA-PSS with RSASSA-PSS-params (RFC 4055); absent parameters mean the defaults.
	/// </summary>
	public class TElRSAPSSAlgorithmIdentifier : TElAlgorithmIdentifier
	{
		internal int FHashAlgorithm;
		internal int FSaltSize;
		internal int FMGF;
		internal int FMGFHashAlgorithm;
		internal int FTrailerField;

		public TElRSAPSSAlgorithmIdentifier() : base()
		{
			SetAlgorithm(11);
			FHashAlgorithm = SBConstants.__Global.SB_ALGORITHM_DGST_SHA1;
			// A 20-byte salt matches the output size of SHA-1, the default hash.
			FSaltSize = 20;
			FMGF = 0x201;
			FMGFHashAlgorithm = SBConstants.__Global.SB_ALGORITHM_DGST_SHA1;
			FTrailerField = 1;
		}

		internal override bool CheckAlgorithmOID(byte[] OID)
		{
			return SBUtils.__Global.CompareContent(OID, SBConstants.__Global.SB_OID_RSAPSS);
		}

		internal override void LoadParameters(TElASN1ConstrainedTag Tag)
		{
			if (Tag.Count > 2)
				throw new EElAlgorithmIdentifierError("Invalid algorithm identifier parameters");
			// With a single field, the constructor or property values are kept as they are.
			if (Tag.Count == 2)
			{
				byte[] Params = GetEncoded(Tag.GetField(1));
				// Reading fills all five settings through ref arguments, including the MGF code.
				if (!TElRSAKeyMaterial.MetaClass.Instance.ReadPSSParams(Params, 0, Params.Length, ref FHashAlgorithm,
					ref FSaltSize, ref FMGF, ref FMGFHashAlgorithm, ref FTrailerField))
					throw new EElAlgorithmIdentifierError("Invalid algorithm identifier parameters");
			}
		}

		internal override void SaveParameters(TElASN1ConstrainedTag Tag)
		{
			// Unlike reading, writing takes no MGF argument, so a changed MGF code is not carried
			// into the encoding.
			AddEncodedField(Tag, TElRSAKeyMaterial.MetaClass.Instance.WritePSSParams(FHashAlgorithm, FSaltSize,
				FMGFHashAlgorithm, FTrailerField));
		}

		internal override bool GetIsSignatureAlgorithm()
		{
			return true;
		}

		internal override int GetSignatureHashAlgorithm()
		{
			return FHashAlgorithm;
		}

		public int HashAlgorithm
		{
			get { return FHashAlgorithm; }
			set { FHashAlgorithm = value; }
		}

		public int SaltSize
		{
			get { return FSaltSize; }
			set { FSaltSize = value; }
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

		public int TrailerField
		{
			get { return FTrailerField; }
			set { FTrailerField = value; }
		}
	}
}
