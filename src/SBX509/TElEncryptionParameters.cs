/*
 * Builds algorithm-specific parameter objects from parsed algorithm identifiers and holds the
 * algorithm code they all share. CreateFromAlgorithmIdentifier tests the identifier's runtime type
 * against a fixed sequence of identifier classes. It creates the matching parameter subclass and
 * copies the algorithm code plus that family's fields. Subclasses implement LoadPublicKey and may
 * override CopyTo and Assign. The base CopyTo throws for every destination, and the base Assign
 * copies only the algorithm code.
 */
using System.Runtime.InteropServices;

namespace SBX509
{
    /// <summary>
    ///  Base for algorithm-specific encryption parameters classes.
    /// </summary>
    [StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
    abstract public class TElEncryptionParameters
    {
        /// <summary>
        /// Algorithm code set by the factory or by Assign, and exposed read-only through Algorithm.
        /// </summary>
        protected internal int FAlgorithm;

		/// <summary>
		/// Each concrete parameter class reads its own fields from a public-key ASN.1 tag; the base
		/// only declares the contract.
		/// </summary>
		protected internal
        abstract void LoadPublicKey(SBASN1Tree.TElASN1ConstrainedTag Tag);

        /// <summary>
        /// The type tests run top to bottom and the first match wins, so if one identifier class
        /// derives from another, the more specific test must stay above. A Source that matches no
        /// branch, including null (for which every "is" test is false), reaches the exception at
        /// the end.
        /// </summary>
        public static TElEncryptionParameters CreateFromAlgorithmIdentifier(SBAlgorithmIdentifier.TElAlgorithmIdentifier Source)
        {
            TElEncryptionParameters Result;

            if (Source is SBAlgorithmIdentifier.TElRSAAlgorithmIdentifier)
            {
                // RSA parameters carry no extra fields, so only the algorithm code is copied.
                Result = new TElRSAEncryptionParameters();
                Result.FAlgorithm = Source.Algorithm;
            }
            else if (Source is SBAlgorithmIdentifier.TElRSAPSSAlgorithmIdentifier)
            {
                // PSS parameters take salt size, hash, mask generation function, its hash and
                // trailer field directly from the identifier.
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
                // OAEP parameters take the label, hash, mask generation function and its hash by
                // plain assignment.
                Result = new TElRSAOAEPEncryptionParameters();
                Result.FAlgorithm = Source.Algorithm;
                (Result as TElRSAOAEPEncryptionParameters).StrLabel = (Source as SBAlgorithmIdentifier.TElRSAOAEPAlgorithmIdentifier).StrLabel;
                (Result as TElRSAOAEPEncryptionParameters).HashAlgorithm = (Source as SBAlgorithmIdentifier.TElRSAOAEPAlgorithmIdentifier).HashAlgorithm;
                (Result as TElRSAOAEPEncryptionParameters).MGF = (Source as SBAlgorithmIdentifier.TElRSAOAEPAlgorithmIdentifier).MGF;
                (Result as TElRSAOAEPEncryptionParameters).MGFHashAlgorithm = (Source as SBAlgorithmIdentifier.TElRSAOAEPAlgorithmIdentifier).MGFHashAlgorithm;
            }
            else if (Source is SBAlgorithmIdentifier.TElDSAAlgorithmIdentifier)
            {
                // The DSA domain values P, Q and G are passed through CloneArray before they are
                // stored.
                Result = new TElDSAEncryptionParameters();
                Result.FAlgorithm = Source.Algorithm;
                (Result as TElDSAEncryptionParameters).P = SBUtils.__Global.CloneArray((Source as SBAlgorithmIdentifier.TElDSAAlgorithmIdentifier).P);
                (Result as TElDSAEncryptionParameters).Q = SBUtils.__Global.CloneArray((Source as SBAlgorithmIdentifier.TElDSAAlgorithmIdentifier).Q);
                (Result as TElDSAEncryptionParameters).G = SBUtils.__Global.CloneArray((Source as SBAlgorithmIdentifier.TElDSAAlgorithmIdentifier).G);
            }
            else if (Source is SBAlgorithmIdentifier.TElDHAlgorithmIdentifier)
            {
                // Diffie-Hellman follows the same shape as DSA: algorithm code plus P, Q and G
                // through CloneArray.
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
                // The general EC branch copies curve identity, point-format flags and explicit
                // curve data. Curve and FieldID go through CloneBuffer, and the big-number fields
                // go through CloneArray.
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
                // FieldType selects which field description is copied: the value 24577 copies P
                // only, and any other value copies K1, K2, K3 and M instead. The set that is not
                // chosen is not copied from Source.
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

            // Every branch that does not throw assigns Result, so a newly created subclass
            // instance is always returned.
            return Result;
        }


        /// <summary>
        /// The base class has no identifier fields to write, so any Dest throws here; a subclass
        /// must override this to export its values.
        /// </summary>
        virtual public
        void CopyTo(SBAlgorithmIdentifier.TElAlgorithmIdentifier Dest)
        {
            throw new EElX509Error("Invalid parameter");
        }


        virtual public
        void Assign(TElEncryptionParameters Source)
        {
            // Copies only the algorithm code. An override that skips this base call leaves
            // FAlgorithm unchanged, and a null Source throws NullReferenceException here.
            FAlgorithm = Source.FAlgorithm;
        }


        /// <summary>
        /// Read-only: the code changes only through the factory, Assign, or subclass code that sets
        /// FAlgorithm.
        /// </summary>
        public int Algorithm
        {
            get
            {
                return FAlgorithm;
            }
        }
    }
}
