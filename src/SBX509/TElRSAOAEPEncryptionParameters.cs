/*
 * Carries the OAEP settings on top of the base RSA parameters and moves them between parameter
 * objects and algorithm identifiers. Assign copies the base state first. It copies the four OAEP
 * fields only when the source is itself an OAEP parameter set, so assigning from a plain RSA set
 * keeps the current OAEP values. CopyTo goes the other way and throws for any identifier that is
 * not an RSA-OAEP one. The constructor gives both hash fields the same code and an empty label.
 */
using SBAlgorithmIdentifier;

namespace SBX509
{
    /// <summary>
    /// RSA key data plus the OAEP settings: hash, mask generation function and its hash, label.
    /// </summary>
    public class TElRSAOAEPEncryptionParameters : TElRSAEncryptionParameters
    {
		internal int FHashAlgorithm;
		internal int FMGF;
		internal int FMGFHashAlgorithm;
		internal string FStrLabel;

        public TElRSAOAEPEncryptionParameters() : base()
		{
			FHashAlgorithm = 0x7101;
			FMGF = 0x0201;
			FMGFHashAlgorithm = 0x7101;
			FStrLabel = "";
		}

		public override void Assign(TElEncryptionParameters Source)
		{
			base.Assign(Source);
			if (Source is TElRSAOAEPEncryptionParameters)
			{
				FHashAlgorithm = ((TElRSAOAEPEncryptionParameters)Source).FHashAlgorithm;
				FMGF = ((TElRSAOAEPEncryptionParameters)Source).FMGF;
				FMGFHashAlgorithm = ((TElRSAOAEPEncryptionParameters)Source).FMGFHashAlgorithm;
				FStrLabel = ((TElRSAOAEPEncryptionParameters)Source).FStrLabel;
			}
		}

		public override void CopyTo(TElAlgorithmIdentifier Dest)
		{
			// Only the four OAEP values are written here; base.CopyTo is not called, so the base
			// key data does not reach Dest.
			if (Dest is TElRSAOAEPAlgorithmIdentifier)
			{
				((TElRSAOAEPAlgorithmIdentifier)Dest).HashAlgorithm = HashAlgorithm;
				((TElRSAOAEPAlgorithmIdentifier)Dest).MGF = MGF;
				((TElRSAOAEPAlgorithmIdentifier)Dest).MGFHashAlgorithm = MGFHashAlgorithm;
				((TElRSAOAEPAlgorithmIdentifier)Dest).StrLabel = StrLabel;
			}
			else
				throw new EElX509Error("Invalid parameter");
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
