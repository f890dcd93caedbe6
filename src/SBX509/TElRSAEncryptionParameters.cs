/*
 * Holds an RSA key as raw ASN.1 INTEGER content bytes for the modulus, the public exponent and the
 * private exponent. LoadPublicKey fills the modulus and public exponent from a parsed key
 * structure. Assign copies the bytes of all three arrays from another RSA instance. CopyTo only
 * checks the type of the target identifier.
 */
using SBASN1Tree;
using SBAlgorithmIdentifier;

namespace SBX509
{
    public class TElRSAEncryptionParameters : TElEncryptionParameters
    {
		protected internal override void LoadPublicKey(TElASN1ConstrainedTag Tag)
		{
			// Accepts only a single child that is a SEQUENCE holding exactly two INTEGERs, modulus
			// first and exponent second; any other shape throws EElCertificateError.
			if (Tag.Count == 1 && Tag.GetField(0).CheckType(SBASN1.__Global.SB_ASN1_SEQUENCE, true))
			{
				TElASN1ConstrainedTag Sequence = (TElASN1ConstrainedTag)Tag.GetField(0);
				if (Sequence.Count == 2 && Sequence.GetField(0).CheckType(SBASN1.__Global.SB_ASN1_INTEGER, false) && Sequence.GetField(1).CheckType(SBASN1.__Global.SB_ASN1_INTEGER, false))
				{
					FPublicModulus = ((TElASN1SimpleTag)(Sequence.GetField(0))).Content;
					FPublicExponent = ((TElASN1SimpleTag)(Sequence.GetField(1))).Content;
				}
				else
					throw (new SBX509Ext.EElCertificateError("Invalid certificate data"));
			}
			else
				throw (new SBX509Ext.EElCertificateError("Invalid certificate data"));
		}

		public override void Assign(TElEncryptionParameters Source)
		{
			base.Assign(Source);
			// Key arrays are copied only from another RSA instance; a null or empty source array
			// leaves the matching field at length zero and skips the Move.
			if (Source is TElRSAEncryptionParameters)
			{
				SBUtils.__Global.SetLength(ref FPublicExponent, (((TElRSAEncryptionParameters)Source).FPublicExponent) != null ? ((TElRSAEncryptionParameters)Source).FPublicExponent.Length : 0);
				if ((FPublicExponent!=null?FPublicExponent.Length:0) > 0)
					SBUtils.__Global.Move(((TElRSAEncryptionParameters)Source).FPublicExponent, 0, FPublicExponent, 0, (FPublicExponent != null ? FPublicExponent.Length : 0));
				SBUtils.__Global.SetLength(ref FPublicModulus, (((TElRSAEncryptionParameters)Source).FPublicModulus) != null ? ((TElRSAEncryptionParameters)Source).FPublicModulus.Length : 0);
				if ((FPublicModulus!=null?FPublicModulus.Length:0) > 0)
					SBUtils.__Global.Move(((TElRSAEncryptionParameters)Source).FPublicModulus, 0, FPublicModulus, 0, (FPublicModulus != null ? FPublicModulus.Length : 0));
				SBUtils.__Global.SetLength(ref FPrivateExponent, (((TElRSAEncryptionParameters)Source).FPrivateExponent) != null ? ((TElRSAEncryptionParameters)Source).FPrivateExponent.Length : 0);
				if ((FPrivateExponent!=null?FPrivateExponent.Length:0) > 0)
					SBUtils.__Global.Move(((TElRSAEncryptionParameters)Source).FPrivateExponent, 0, FPrivateExponent, 0, (FPrivateExponent != null ? FPrivateExponent.Length : 0));
			}
		}

		public override void CopyTo(TElAlgorithmIdentifier Dest)
		{
			// Only validates the target type; no key data is written to Dest.
			if (!(Dest is TElRSAAlgorithmIdentifier))
				throw new EElX509Error("Invalid parameter");
		}

        public TElRSAEncryptionParameters() : base() 
		{
		}

		/// <summary>
		/// FPublicExponent and FPublicModulus hold INTEGER contents read by LoadPublicKey, while
		/// FPrivateExponent is filled in this class only through Assign.
		/// </summary>
		internal byte[] FPublicExponent;

		internal byte[] FPrivateExponent;
		internal byte[] FPublicModulus;

		public byte[] PublicExponent { get { return FPublicExponent; } }

		public byte[] PrivateExponent { get { return FPrivateExponent; } }

		public byte[] PublicModulus { get { return FPublicModulus; } }
    }
}
