/*
 * Extends the RSA key holder with RSA-PSS signature settings: salt size, hash, trailer field, mask
 * generation function and its hash. The constructor sets defaults, Assign copies the settings
 * between instances, and CopyTo pushes them onto a PSS algorithm identifier.
 */
using SBAlgorithmIdentifier;

namespace SBX509
{
    public class TElRSAPSSSignParameters : TElRSAEncryptionParameters
    {
		internal int FSaltSize;
		internal int FHashAlgorithm;
		internal int FTrailerField;
		internal int FMGF;
		internal int FMGFHashAlgorithm;

        public TElRSAPSSSignParameters() : base() 
		{
			// Defaults are a salt size of 20 and a trailer field of 1; the hash, MGF and MGF hash
			// are kept as integer codes.
			FSaltSize = 20;
			FHashAlgorithm = 0x7101;
			FTrailerField = 1;
			FMGF = 0x0201;
			FMGFHashAlgorithm = 0x7101;
		}

		public override void Assign(TElEncryptionParameters Source)
		{
			// The base call copies the key arrays first; the PSS settings are copied only when
			// Source is also a PSS instance, so any other source leaves this object's settings as
			// they were.
			base.Assign(Source);
			if (Source is TElRSAPSSSignParameters)
			{
				FSaltSize = ((TElRSAPSSSignParameters)Source).FSaltSize;
				FHashAlgorithm = ((TElRSAPSSSignParameters)Source).FHashAlgorithm;
				FTrailerField = ((TElRSAPSSSignParameters)Source).FTrailerField;
				FMGF = ((TElRSAPSSSignParameters)Source).FMGF;
				FMGFHashAlgorithm = ((TElRSAPSSSignParameters)Source).FMGFHashAlgorithm;
			}
		}

		public override void CopyTo(TElAlgorithmIdentifier Dest)
		{
			// Writes the five settings through the public properties; any other identifier type
			// throws EElX509Error, and the base check is not run.
			if (Dest is TElRSAPSSAlgorithmIdentifier)
			{
				((TElRSAPSSAlgorithmIdentifier)Dest).HashAlgorithm = HashAlgorithm;
				((TElRSAPSSAlgorithmIdentifier)Dest).SaltSize = SaltSize;
				((TElRSAPSSAlgorithmIdentifier)Dest).TrailerField = TrailerField;
				((TElRSAPSSAlgorithmIdentifier)Dest).MGF = MGF;
				((TElRSAPSSAlgorithmIdentifier)Dest).MGFHashAlgorithm = MGFHashAlgorithm;
			}
			else
				throw new EElX509Error("Invalid parameter");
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

		public int TrailerField
		{
			get { return FTrailerField; }
			set { FTrailerField = value; }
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
	}
}
