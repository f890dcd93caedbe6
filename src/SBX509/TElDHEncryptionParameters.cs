/*
 * Holds the DH values P, Q, G, Y and X on top of the shared encryption-parameter base.
 * LoadPublicKey fills Y from a parsed tag, Assign copies all five arrays from another DH instance,
 * and CopyTo hands clones of P, Q and G to a DH algorithm identifier. The properties store and
 * return arrays by reference, while Assign and CopyTo copy bytes.
 */
using System.Runtime.InteropServices;

namespace SBX509
{
    /// <summary>
    ///  Parameters for DH encryption/decryption.
    /// </summary>
    /// <remarks>
    /// <para>
    /// This class exposes fields that are necessary for encrypting and decrypting
    /// data with the DH algorithm.
    /// </para>
    /// </remarks>
    [StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
    public class TElDHEncryptionParameters : TElEncryptionParameters
    {
        internal
        byte[] FP;

        internal
        byte[] FQ;

        internal
        byte[] FG;

        internal
        byte[] FY;

        internal
        byte[] FX;

		/// <summary>
		/// Expects exactly one INTEGER child and keeps its content bytes as Y. Any other shape
		/// throws a certificate error and leaves Y as it was.
		/// </summary>
		protected internal override
        void LoadPublicKey(SBASN1Tree.TElASN1ConstrainedTag Tag)
        {
            if (Tag.Count == 1 && Tag.GetField(0).CheckType(SBASN1.__Global.SB_ASN1_INTEGER, false))
                FY = (Tag.GetField(0) as SBASN1Tree.TElASN1SimpleTag).Content;
            else
                throw new SBX509Ext.EElCertificateError("Invalid certificate data");
        }


        /// <summary>
        /// Base fields are copied first. The DH arrays are copied only when Source is also DH;
        /// otherwise they keep their current values.
        /// </summary>
        public override
        void Assign(TElEncryptionParameters Source)
        {
            base.Assign(Source);

            if (Source is TElDHEncryptionParameters)
            {
                // SetLength sizes this object's own array to the source length, and Move then
                // fills it. This copies bytes instead of taking the source reference, and a null
                // or empty source leaves a zero-length array rather than null.
                SBUtils.__Global.SetLength(ref FP, 
                    (Source as TElDHEncryptionParameters).FP != null ? ((Source as TElDHEncryptionParameters).FP).Length : 0);
                if ((FP!=null ? FP.Length : 0) > 0)
                    SBUtils.__Global.Move((Source as TElDHEncryptionParameters).FP, 0, FP, 0, FP!=null ? FP.Length : 0);
                SBUtils.__Global.SetLength(ref FQ, 
                    (Source as TElDHEncryptionParameters).FQ != null ? ((Source as TElDHEncryptionParameters).FQ).Length : 0);
                if ((FQ!=null ? FQ.Length : 0) > 0)
                    SBUtils.__Global.Move((Source as TElDHEncryptionParameters).FQ, 0, FQ, 0, FQ!=null ? FQ.Length : 0);
                SBUtils.__Global.SetLength(ref FG, 
                    (Source as TElDHEncryptionParameters).FG != null ? ((Source as TElDHEncryptionParameters).FG).Length : 0);
                if ((FG!=null ? FG.Length : 0) > 0)
                    SBUtils.__Global.Move((Source as TElDHEncryptionParameters).FG, 0, FG, 0, FG!=null ? FG.Length : 0);
                SBUtils.__Global.SetLength(ref FY, 
                    (Source as TElDHEncryptionParameters).FY != null ? ((Source as TElDHEncryptionParameters).FY).Length : 0);
                if ((FY!=null ? FY.Length : 0) > 0)
                    SBUtils.__Global.Move((Source as TElDHEncryptionParameters).FY, 0, FY, 0, FY!=null ? FY.Length : 0);
                SBUtils.__Global.SetLength(ref FX, 
                    (Source as TElDHEncryptionParameters).FX != null ? ((Source as TElDHEncryptionParameters).FX).Length : 0);
                if ((FX!=null ? FX.Length : 0) > 0)
                    SBUtils.__Global.Move((Source as TElDHEncryptionParameters).FX, 0, FX, 0, FX!=null ? FX.Length : 0);
            }
        }

        /// <summary>
        /// Accepts only a DH algorithm identifier, giving it clones of P, Q and G so later changes
        /// here do not reach it. A null value arrives as an empty array, Y and X are not passed on,
        /// and any other identifier type throws.
        /// </summary>
        override public
        void CopyTo(SBAlgorithmIdentifier.TElAlgorithmIdentifier Dest)
        {
            if (Dest is SBAlgorithmIdentifier.TElDHAlgorithmIdentifier)
            {
                (Dest as SBAlgorithmIdentifier.TElDHAlgorithmIdentifier).P = SBUtils.__Global.CloneArray(P);
                (Dest as SBAlgorithmIdentifier.TElDHAlgorithmIdentifier).Q = SBUtils.__Global.CloneArray(Q);
                (Dest as SBAlgorithmIdentifier.TElDHAlgorithmIdentifier).G = SBUtils.__Global.CloneArray(G);
            }
            else
                throw new EElX509Error("Invalid parameter");
        }


        /// <summary>
        /// The setter keeps the caller's array itself, so later edits to that array show up here;
        /// the other four properties work the same way.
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
