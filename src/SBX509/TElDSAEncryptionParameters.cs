/*
 * Holds DSA key values for an X.509 certificate: domain values P, Q and G, public Y and private X,
 * as raw byte arrays. LoadPublicKey fills Y from a parsed key tag, Assign takes all five arrays
 * from another DSA instance, and CopyTo passes only the domain values on to a DSA algorithm
 * identifier.
 */
namespace SBX509
{
	using System.Runtime.InteropServices;

	using SBASN1Tree;
	using SBAlgorithmIdentifier;
	using SBX509Ext;

	[StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
	public class TElDSAEncryptionParameters : TElEncryptionParameters
	{
		internal byte[] FP;
		internal byte[] FQ;
		internal byte[] FG;
		internal byte[] FY;
		internal byte[] FX;

		/// <summary>
		/// The key tag must hold exactly one primitive INTEGER; its content octets become Y, and
		/// any other shape throws EElCertificateError.
		/// </summary>
		protected internal override void LoadPublicKey(TElASN1ConstrainedTag Tag)
		{
			if (Tag.Count == 1 && Tag.GetField(0).CheckType(SBASN1.__Global.SB_ASN1_INTEGER, false))
				FY = (Tag.GetField(0) as TElASN1SimpleTag).Content;
			else
				throw new EElCertificateError("Invalid certificate data");
		}
		/// <summary>
		/// After the base part, each array is resized to the source's length and its bytes are
		/// moved in; a null source array gives length zero and the Move is skipped. A source of
		/// another parameter type brings over only the base part.
		/// </summary>
		public override void Assign(TElEncryptionParameters Source)
		{
			base.Assign(Source);
			if (Source is TElDSAEncryptionParameters)
			{
				SBUtils.__Global.SetLength(ref FP, ((TElDSAEncryptionParameters)Source).FP != null ? ((TElDSAEncryptionParameters)Source).FP.Length : 0);
				if ((FP != null ? FP.Length : 0) > 0)
					SBUtils.__Global.Move(((TElDSAEncryptionParameters)Source).FP, 0, FP, 0, FP != null ? FP.Length : 0);
				SBUtils.__Global.SetLength(ref FQ, ((TElDSAEncryptionParameters)Source).FQ != null ? ((TElDSAEncryptionParameters)Source).FQ.Length : 0);
				if ((FQ != null ? FQ.Length : 0) > 0)
					SBUtils.__Global.Move(((TElDSAEncryptionParameters)Source).FQ, 0, FQ, 0, FQ != null ? FQ.Length : 0);
				SBUtils.__Global.SetLength(ref FG, ((TElDSAEncryptionParameters)Source).FG != null ? ((TElDSAEncryptionParameters)Source).FG.Length : 0);
				if ((FG != null ? FG.Length : 0) > 0)
					SBUtils.__Global.Move(((TElDSAEncryptionParameters)Source).FG, 0, FG, 0, FG != null ? FG.Length : 0);
				SBUtils.__Global.SetLength(ref FY, ((TElDSAEncryptionParameters)Source).FY != null ? ((TElDSAEncryptionParameters)Source).FY.Length : 0);
				if ((FY != null ? FY.Length : 0) > 0)
					SBUtils.__Global.Move(((TElDSAEncryptionParameters)Source).FY, 0, FY, 0, FY != null ? FY.Length : 0);
				SBUtils.__Global.SetLength(ref FX, ((TElDSAEncryptionParameters)Source).FX != null ? ((TElDSAEncryptionParameters)Source).FX.Length : 0);
				if ((FX != null ? FX.Length : 0) > 0)
					SBUtils.__Global.Move(((TElDSAEncryptionParameters)Source).FX, 0, FX, 0, FX != null ? FX.Length : 0);
			}
		}

        /// <summary>
        /// Only P, Q and G reach the destination, while Y and X stay here; any destination other
        /// than TElDSAAlgorithmIdentifier throws EElX509Error.
        /// </summary>
        public override void CopyTo(TElAlgorithmIdentifier Dest)
        {
            if (Dest is TElDSAAlgorithmIdentifier)
            {
                ((TElDSAAlgorithmIdentifier)Dest).P = SBUtils.__Global.CloneArray(P);
                ((TElDSAAlgorithmIdentifier)Dest).Q = SBUtils.__Global.CloneArray(Q);
                ((TElDSAAlgorithmIdentifier)Dest).G = SBUtils.__Global.CloneArray(G);
            }
            else
                throw new EElX509Error("Invalid parameter");
        }

		public TElDSAEncryptionParameters() : base()
		{
		}

		/// <summary>
		/// These setters keep the caller's array itself, whereas Assign moves bytes into this
		/// object's own arrays.
		/// </summary>
		public byte[] P
		{
			get
			{
				return FP;
			}
			set
			{
				FP = value;
			}
		}

		public byte[] Q
		{
			get
			{
				return FQ;
			}
			set
			{
				FQ = value;
			}
		}

		public byte[] G
		{
			get
			{
				return FG;
			}
			set
			{
				FG = value;
			}
		}

		public byte[] Y
		{
			get
			{
				return FY;
			}
			set
			{
				FY = value;
			}
		}


		public byte[] X
		{
			get
			{
				return FX;
			}
			set
			{
				FX = value;
			}
		}
	}
}
