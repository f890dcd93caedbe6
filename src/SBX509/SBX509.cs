using System;
using System.Runtime.InteropServices;

namespace SBX509
{
    /// <summary>
    ///  Base for algorithm-specific encryption parameters classes.
    /// </summary>
    [StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
    abstract public class TElEncryptionParameters
    {
        protected internal int FAlgorithm;

		protected internal
        abstract void LoadPublicKey(SBASN1Tree.TElASN1ConstrainedTag Tag);

        /// <summary>
        /// Builds a new parameters object matching the identifier's runtime type and copies its
        /// values. Byte arrays and buffers are cloned, so later changes to Source do not reach the
        /// result. Scalar and string fields are assigned directly. Any unlisted identifier type
        /// raises EElX509Error.
        /// </summary>
        public static TElEncryptionParameters CreateFromAlgorithmIdentifier(SBAlgorithmIdentifier.TElAlgorithmIdentifier Source)
        {
            TElEncryptionParameters Result;

            // Tests run in order and the first match wins, so subclass identifiers must be tested
            // before any base they derive from. Moving a branch can route a source to the wrong
            // parameters class.
            if (Source is SBAlgorithmIdentifier.TElRSAAlgorithmIdentifier)
            {
                Result = new TElRSAEncryptionParameters();
                Result.FAlgorithm = Source.Algorithm;
            }
            else if (Source is SBAlgorithmIdentifier.TElRSAPSSAlgorithmIdentifier)
            {
                Result = new TElRSAPSSSignParameters();
                Result.FAlgorithm = Source.Algorithm;
                (Result as TElRSAPSSSignParameters).SaltSize = (Source as SBAlgorithmIdentifier.TElRSAPSSAlgorithmIdentifier).SaltSize;
                (Result as TElRSAPSSSignParameters).HashAlgorithm = (Source as SBAlgorithmIdentifier.TElRSAPSSAlgorithmIdentifier).HashAlgorithm;
                (Result as TElRSAPSSSignParameters).MGF = (Source as SBAlgorithmIdentifier.TElRSAPSSAlgorithmIdentifier).MGF;
                (Result as TElRSAPSSSignParameters).MGFHashAlgorithm = (Source as SBAlgorithmIdentifier.TElRSAPSSAlgorithmIdentifier).MGFHashAlgorithm;
                (Result as TElRSAPSSSignParameters).TrailerField = (Source as SBAlgorithmIdentifier.TElRSAPSSAlgorithmIdentifier).TrailerField;
            }
            else if (Source is SBAlgorithmIdentifier.TElRSAOAEPAlgorithmIdentifier)
            {
                Result = new TElRSAOAEPEncryptionParameters();
                Result.FAlgorithm = Source.Algorithm;
                (Result as TElRSAOAEPEncryptionParameters).StrLabel = (Source as SBAlgorithmIdentifier.TElRSAOAEPAlgorithmIdentifier).StrLabel;
                (Result as TElRSAOAEPEncryptionParameters).HashAlgorithm = (Source as SBAlgorithmIdentifier.TElRSAOAEPAlgorithmIdentifier).HashAlgorithm;
                (Result as TElRSAOAEPEncryptionParameters).MGF = (Source as SBAlgorithmIdentifier.TElRSAOAEPAlgorithmIdentifier).MGF;
                (Result as TElRSAOAEPEncryptionParameters).MGFHashAlgorithm = (Source as SBAlgorithmIdentifier.TElRSAOAEPAlgorithmIdentifier).MGFHashAlgorithm;
            }
            else if (Source is SBAlgorithmIdentifier.TElDSAAlgorithmIdentifier)
            {
                // DSA and DH copy only the domain values P, Q and G. Key material is never taken
                // from the identifier.
                Result = new TElDSAEncryptionParameters();
                Result.FAlgorithm = Source.Algorithm;
                (Result as TElDSAEncryptionParameters).P = SBUtils.__Global.CloneArray((Source as SBAlgorithmIdentifier.TElDSAAlgorithmIdentifier).P);
                (Result as TElDSAEncryptionParameters).Q = SBUtils.__Global.CloneArray((Source as SBAlgorithmIdentifier.TElDSAAlgorithmIdentifier).Q);
                (Result as TElDSAEncryptionParameters).G = SBUtils.__Global.CloneArray((Source as SBAlgorithmIdentifier.TElDSAAlgorithmIdentifier).G);
            }
            else if (Source is SBAlgorithmIdentifier.TElDHAlgorithmIdentifier)
            {
                Result = new TElDHEncryptionParameters();
                Result.FAlgorithm = Source.Algorithm;
                (Result as TElDHEncryptionParameters).P = SBUtils.__Global.CloneArray((Source as SBAlgorithmIdentifier.TElDHAlgorithmIdentifier).P);
                (Result as TElDHEncryptionParameters).Q = SBUtils.__Global.CloneArray((Source as SBAlgorithmIdentifier.TElDHAlgorithmIdentifier).Q);
                (Result as TElDHEncryptionParameters).G = SBUtils.__Global.CloneArray((Source as SBAlgorithmIdentifier.TElDHAlgorithmIdentifier).G);
            }
            else if (Source is SBAlgorithmIdentifier.TElECDSAAlgorithmIdentifier)
            {
				// An ECDSA identifier carries only a hash algorithm here. Curve, field and point
				// values stay at their defaults, unlike the generic EC branch below. The field is
				// set directly: ecdsa-with-Recommended has no hash, which the setter refuses.
				Result = new TElECParameters();
				Result.FAlgorithm = Source.Algorithm;
				(Result as TElECParameters).FHashAlgorithm = (Source as SBAlgorithmIdentifier.TElECDSAAlgorithmIdentifier).HashAlgorithm;
            }
            else if (Source is SBAlgorithmIdentifier.TElECAlgorithmIdentifier)
            {
                Result = new TElECParameters();
                Result.FAlgorithm = Source.Algorithm;
                (Result as TElECParameters).Curve = SBUtils.__Global.CloneBuffer((Source as SBAlgorithmIdentifier.TElECAlgorithmIdentifier).Curve);
                (Result as TElECParameters).HashAlgorithm = (Source as SBAlgorithmIdentifier.TElECAlgorithmIdentifier).HashAlgorithm;
                (Result as TElECParameters).CompressPoints = (Source as SBAlgorithmIdentifier.TElECAlgorithmIdentifier).CompressPoints;
                (Result as TElECParameters).HybridPoints = (Source as SBAlgorithmIdentifier.TElECAlgorithmIdentifier).HybridPoints;
                (Result as TElECParameters).SpecifiedCurve = (Source as SBAlgorithmIdentifier.TElECAlgorithmIdentifier).SpecifiedCurve;
                (Result as TElECParameters).ImplicitCurve = (Source as SBAlgorithmIdentifier.TElECAlgorithmIdentifier).ImplicitCurve;
                (Result as TElECParameters).FieldID = SBUtils.__Global.CloneBuffer((Source as SBAlgorithmIdentifier.TElECAlgorithmIdentifier).FieldID);
                (Result as TElECParameters).FieldType = (Source as SBAlgorithmIdentifier.TElECAlgorithmIdentifier).FieldType;
                // Field type 24577 selects the prime-field form, where only P is copied. Any other
                // value is treated as a binary field and takes K1, K2, K3 and M instead, so P
                // stays unset there.
                if ((Result as TElECParameters).FieldType == 24577)
                    (Result as TElECParameters).P = SBUtils.__Global.CloneArray((Source as SBAlgorithmIdentifier.TElECAlgorithmIdentifier).P);
                else
                {
                    (Result as TElECParameters).K1 = (Source as SBAlgorithmIdentifier.TElECAlgorithmIdentifier).K1;
                    (Result as TElECParameters).K2 = (Source as SBAlgorithmIdentifier.TElECAlgorithmIdentifier).K2;
                    (Result as TElECParameters).K3 = (Source as SBAlgorithmIdentifier.TElECAlgorithmIdentifier).K3;
                    (Result as TElECParameters).M = (Source as SBAlgorithmIdentifier.TElECAlgorithmIdentifier).M;
                }

                (Result as TElECParameters).A = SBUtils.__Global.CloneArray((Source as SBAlgorithmIdentifier.TElECAlgorithmIdentifier).A);
                (Result as TElECParameters).B = SBUtils.__Global.CloneArray((Source as SBAlgorithmIdentifier.TElECAlgorithmIdentifier).B);
                (Result as TElECParameters).X = SBUtils.__Global.CloneArray((Source as SBAlgorithmIdentifier.TElECAlgorithmIdentifier).X);
                (Result as TElECParameters).Y = SBUtils.__Global.CloneArray((Source as SBAlgorithmIdentifier.TElECAlgorithmIdentifier).Y);
                (Result as TElECParameters).N = SBUtils.__Global.CloneArray((Source as SBAlgorithmIdentifier.TElECAlgorithmIdentifier).N);
                (Result as TElECParameters).Seed = SBUtils.__Global.CloneArray((Source as SBAlgorithmIdentifier.TElECAlgorithmIdentifier).Seed);
                (Result as TElECParameters).Base = SBUtils.__Global.CloneArray((Source as SBAlgorithmIdentifier.TElECAlgorithmIdentifier).Base);
                (Result as TElECParameters).H = (Source as SBAlgorithmIdentifier.TElECAlgorithmIdentifier).H;
            }
            else
                throw new EElX509Error("Invalid algorithm identifier");

            // Result is assigned on every path that reaches here, because the final else throws.
            return Result;
        }


        /// <summary>
        /// The base class supports no destination type. Subclasses that can be written back
        /// override this, and anything else raises "Invalid parameter".
        /// </summary>
        virtual public
        void CopyTo(SBAlgorithmIdentifier.TElAlgorithmIdentifier Dest)
        {
            throw new EElX509Error("Invalid parameter");
        }


        /// <summary>
        /// Copies only the algorithm code. Subclasses call this first and then copy their own
        /// fields.
        /// </summary>
        virtual public
        void Assign(TElEncryptionParameters Source)
        {
            FAlgorithm = Source.FAlgorithm;
        }


        public int Algorithm
        {
            get
            {
                return FAlgorithm;
            }
        }
    }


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

        /// <summary>
        /// FY is the public value and FX the private value. Assign copies both, but CopyTo copies
        /// neither.
        /// </summary>
        internal
        byte[] FY;

        internal
        byte[] FX;

		protected internal override
        void LoadPublicKey(SBASN1Tree.TElASN1ConstrainedTag Tag)
        {
            // The public key must be a sequence of exactly one INTEGER. Its raw content bytes
            // become Y without being copied, so later edits to the tag's content also change Y.
            if (Tag.Count == 1 && Tag.GetField(0).CheckType(SBASN1.__Global.SB_ASN1_INTEGER, false))
                FY = (Tag.GetField(0) as SBASN1Tree.TElASN1SimpleTag).Content;
            else
                throw new SBX509Ext.EElCertificateError("Invalid certificate data");
        }


        public override
        void Assign(TElEncryptionParameters Source)
        {
            base.Assign(Source);

            // When Source is another parameters type, only the algorithm code is copied and the DH
            // arrays keep their old values.
            if (Source is TElDHEncryptionParameters)
            {
                // Each array is resized to the source length and then filled by a byte copy, so
                // the result is independent of Source. A null or empty source gives length 0, and
                // the copy is skipped.
                SBUtils.__Global.SetLength(ref FP, 
                    (Source as TElDHEncryptionParameters).FP != null ? ((Source as TElDHEncryptionParameters).FP).Length : 0);
                if ((FP!=null ? FP.Length : 0) > 0)
                    SBUtils.__Global.Move((Array)(Source as TElDHEncryptionParameters).FP, 0, (Array)FP, 0, FP!=null ? FP.Length : 0);
                SBUtils.__Global.SetLength(ref FQ, 
                    (Source as TElDHEncryptionParameters).FQ != null ? ((Source as TElDHEncryptionParameters).FQ).Length : 0);
                if ((FQ!=null ? FQ.Length : 0) > 0)
                    SBUtils.__Global.Move((Array)(Source as TElDHEncryptionParameters).FQ, 0, (Array)FQ, 0, FQ!=null ? FQ.Length : 0);
                SBUtils.__Global.SetLength(ref FG, 
                    (Source as TElDHEncryptionParameters).FG != null ? ((Source as TElDHEncryptionParameters).FG).Length : 0);
                if ((FG!=null ? FG.Length : 0) > 0)
                    SBUtils.__Global.Move((Array)(Source as TElDHEncryptionParameters).FG, 0, (Array)FG, 0, FG!=null ? FG.Length : 0);
                SBUtils.__Global.SetLength(ref FY, 
                    (Source as TElDHEncryptionParameters).FY != null ? ((Source as TElDHEncryptionParameters).FY).Length : 0);
                if ((FY!=null ? FY.Length : 0) > 0)
                    SBUtils.__Global.Move((Array)(Source as TElDHEncryptionParameters).FY, 0, (Array)FY, 0, FY!=null ? FY.Length : 0);
                SBUtils.__Global.SetLength(ref FX, 
                    (Source as TElDHEncryptionParameters).FX != null ? ((Source as TElDHEncryptionParameters).FX).Length : 0);
                if ((FX!=null ? FX.Length : 0) > 0)
                    SBUtils.__Global.Move((Array)(Source as TElDHEncryptionParameters).FX, 0, (Array)FX, 0, FX!=null ? FX.Length : 0);
            }
        }

        /// <summary>
        /// Only P, Q and G are written back as clones. Y and X never leave this object through this
        /// method. Any other destination type raises "Invalid parameter".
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


        public byte[] P
        {
            get
            {
                return FP;
            }
            set
            {
                // Stores the caller's array as is, with no copy. Assign and CopyTo are the members
                // that clone.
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
