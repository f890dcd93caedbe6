/*
 * Builds the DER encodings a certificate needs for its subject public key, key parameters, names,
 * policies and CRL distribution points, and holds the top-level save routine, a DSS signature
 * parser, the reset routine and thin accessors. WriteSubjectPublicKey picks a per-algorithm writer
 * from FGenPublicKeyAlgorithm, and each writer then reads FKeyMaterial and returns EmptyBuffer
 * when that object is of a different key type. Several steps use a two-call size protocol: a first
 * call with size 0 reports the needed length, the buffer is resized, and a second call fills it.
 * InternalSaveToBuffer either copies stored bytes from FPData or assembles a new TBS, algorithm
 * and signature sequence.
 */
using SBPublicKeyCrypto;
using SBASN1Tree;

namespace SBX509
{
    #region TElX509Certificate
    
    public partial class TElX509Certificate : SBUtils.TSBControlBase
    {
        #region Protected methods
        /// <summary>
        /// Dispatches on the type of FGenPublicKeyAlgorithm, not on FKeyMaterial, so the chosen
        /// writer can still yield EmptyBuffer if the key material is of a different kind.
        /// </summary>
        protected internal byte[] WriteSubjectPublicKey()
        {
            byte[] result;
            result = null; 
            // The three RSA identifier variants (plain, PSS, OAEP) all share one writer.
            if ((FGenPublicKeyAlgorithm is SBAlgorithmIdentifier.TElRSAAlgorithmIdentifier) || (FGenPublicKeyAlgorithm is SBAlgorithmIdentifier.TElRSAPSSAlgorithmIdentifier) || (FGenPublicKeyAlgorithm is SBAlgorithmIdentifier.TElRSAOAEPAlgorithmIdentifier))
            {
                result = WriteRSAPublicKey();
            }
            
            else if (FGenPublicKeyAlgorithm is SBAlgorithmIdentifier.TElDHAlgorithmIdentifier)
            {
                result = WriteDHPublicKey();
            }
            
            else if (FGenPublicKeyAlgorithm is SBAlgorithmIdentifier.TElDSAAlgorithmIdentifier)
            {
                result = WriteDSAPublicKey();
            }
            
            else if (FGenPublicKeyAlgorithm is SBAlgorithmIdentifier.TElECAlgorithmIdentifier)
            {
                result = WriteECPublicKey();
            }
            
            // Stays null for any algorithm type not matched above, unlike the writers, which
            // return EmptyBuffer on a key-type mismatch.
            return result;
        }

        /// <summary>
        /// Encodes a SEQUENCE of three INTEGERs taken in this order: P, then G, then a fixed value
        /// 2.
        /// </summary>
        protected internal byte[] WriteDHParams()
        {
            byte[][] buffers = null;
            byte[] p;
            byte[] g;
            // Non-DH key material yields EmptyBuffer rather than an exception.
            if (!(FKeyMaterial is SBPublicKeyCrypto.TElDHKeyMaterial))
            {return SBUtils.__Global.EmptyBuffer;}
            SBUtils.__Global.SetLength(ref buffers, 3);
            p = ((FKeyMaterial as SBPublicKeyCrypto.TElDHKeyMaterial).P);
            g = ((FKeyMaterial as SBPublicKeyCrypto.TElDHKeyMaterial).G);
            buffers[0] = SBASN1.__Global.WriteInteger(p, SBASN1.__Global.SB_ASN1_INTEGER);
            buffers[1] = SBASN1.__Global.WriteInteger(g, SBASN1.__Global.SB_ASN1_INTEGER);
            // The third element is a constant built from the single byte 2, not a value read from
            // the key material.
            buffers[2] = SBASN1.__Global.WriteInteger(SBUtils.__Global.GetByteArrayFromByte(2), SBASN1.__Global.SB_ASN1_INTEGER);
            return SBASN1.__Global.WriteSequence(buffers);
        }

        /// <summary>
        /// Produces the RSA subjectPublicKey as a BIT STRING wrapping the bytes that the key
        /// material saves.
        /// </summary>
        protected internal byte[] WriteRSAPublicKey()
        {
            int i;
            byte[] buffer = null;
            if (!(FKeyMaterial is SBPublicKeyCrypto.TElRSAKeyMaterial))
            {return SBUtils.__Global.EmptyBuffer;}
            // RawPublicKey is switched on before saving and left on afterwards, so this call
            // changes the key material's state for later saves.
            i = 0;
            (FKeyMaterial as SBPublicKeyCrypto.TElRSAKeyMaterial).RawPublicKey = true;
            // First pass with i = 0 only reports the required length in i; buffer starts null.
            FKeyMaterial.SavePublic(ref buffer, 0, ref i);
            SBUtils.__Global.SetLength(ref buffer, i); 
            // Second pass fills the buffer sized from the first pass; the following SetLength
            // trims it to the length this pass reports.
            FKeyMaterial.SavePublic(ref buffer, 0, ref i);
            SBUtils.__Global.SetLength(ref buffer, i);
            return SBASN1.__Global.WriteBitString(buffer);
        }

        /// <summary>
        /// Encodes the DSA domain parameters as a SEQUENCE of INTEGERs in the order P, Q, G, or
        /// EmptyBuffer for non-DSA key material.
        /// </summary>
        protected internal byte[] WriteDSAParams()
        {
            byte[][] buffers;
            byte[] p;
            byte[] g;
            byte[] q;
            if (!(FKeyMaterial is SBPublicKeyCrypto.TElDSAKeyMaterial))
            {return SBUtils.__Global.EmptyBuffer;}
            p = ((FKeyMaterial as SBPublicKeyCrypto.TElDSAKeyMaterial).P);
            q = ((FKeyMaterial as SBPublicKeyCrypto.TElDSAKeyMaterial).Q);
            g = ((FKeyMaterial as SBPublicKeyCrypto.TElDSAKeyMaterial).G);
            buffers = new byte[3][];
            buffers[0] = SBASN1.__Global.WriteInteger(p, SBASN1.__Global.SB_ASN1_INTEGER);
            buffers[1] = SBASN1.__Global.WriteInteger(q, SBASN1.__Global.SB_ASN1_INTEGER);
            buffers[2] = SBASN1.__Global.WriteInteger(g, SBASN1.__Global.SB_ASN1_INTEGER);
            return SBASN1.__Global.WriteSequence(buffers);
        }

        /// <summary>
        /// Writes Y as an INTEGER and then wraps that whole INTEGER encoding in a BIT STRING, so
        /// the BIT STRING content is itself DER.
        /// </summary>
        protected internal byte[] WriteDSAPublicKey()
        {
            byte[] y;
            byte[] result;
            if (!(FKeyMaterial is SBPublicKeyCrypto.TElDSAKeyMaterial))
            {
                result = SBUtils.__Global.EmptyBuffer;
                return result;
            }
            
            y = ((FKeyMaterial as SBPublicKeyCrypto.TElDSAKeyMaterial).Y);
            result = SBASN1.__Global.WriteInteger(y, SBASN1.__Global.SB_ASN1_INTEGER);
            return SBASN1.__Global.WriteBitString(result);
        }

        /// <summary>
        /// Returns the curve OID alone when FECParams is not marked as a specified curve and the
        /// key material has a non-empty CurveOID; otherwise builds an explicit parameter SEQUENCE
        /// from the key material fields. Non-EC key material, or a FieldType other than the two
        /// handled values, gives EmptyBuffer.
        /// </summary>
        protected internal byte[] WriteECParams()
        {
            byte[] result;
            SBASN1Tree.TElASN1ConstrainedTag tag = null, curveTag;
            SBPublicKeyCrypto.TElECKeyMaterial keymat;
            result = SBUtils.__Global.EmptyBuffer;
            if (FKeyMaterial is SBPublicKeyCrypto.TElECKeyMaterial) {
                keymat = FKeyMaterial as SBPublicKeyCrypto.TElECKeyMaterial;
                if (!FECParams.SpecifiedCurve && keymat.CurveOID != null && keymat.CurveOID.Length > 0)
                    result = SBASN1.__Global.WriteOID(keymat.CurveOID);
                else
                {
                    // The finally block frees tag on every path, including the early return for an
                    // unhandled field type.
                    try {
                        tag = new TElASN1ConstrainedTag();
                        tag.TagId = SBASN1.__Global.SB_ASN1_SEQUENCE;
                        tag.AddField(false);
                        // Field 0 is the version INTEGER 1; field 1 becomes the field-ID SEQUENCE
                        // holding a field-type OID and its parameters.
                        SBASN1Tree.__Global.ASN1WriteInteger(tag.GetField(0) as TElASN1SimpleTag, 1);
                        tag.AddField(true);
                        curveTag = tag.GetField(1) as TElASN1ConstrainedTag;
                        curveTag.TagId = SBASN1.__Global.SB_ASN1_SEQUENCE;
                        curveTag.AddField(false);
                        (curveTag.GetField(0) as TElASN1SimpleTag).TagId = SBASN1.__Global.SB_ASN1_OID;
                        // FieldType 24577 selects SB_OID_FLD_TYPE_FP with P as the field
                        // parameter; 24578 selects SB_OID_FLD_TYPE_F2M with a nested parameter
                        // SEQUENCE.
                        if (keymat.FieldType == 24577)
                        {
                        
                            (curveTag.GetField(0) as TElASN1SimpleTag).Content = SBConstants.__Global.SB_OID_FLD_TYPE_FP;
                            curveTag.AddField(false);
                            (curveTag.GetField(1) as TElASN1SimpleTag).TagId = SBASN1.__Global.SB_ASN1_INTEGER;
                            (curveTag.GetField(1) as TElASN1SimpleTag).Content = keymat.P;
                        }
                        else if (keymat.FieldType == 24578)
                        {
                            (curveTag.GetField(0) as TElASN1SimpleTag).Content = SBConstants.__Global.SB_OID_FLD_TYPE_F2M;
                            // The parameter SEQUENCE holds M, a basis OID and then the basis data
                            // at index 2.
                            curveTag.AddField(true);
                            curveTag.GetField(1).TagId = SBASN1.__Global.SB_ASN1_SEQUENCE;
                            curveTag = curveTag.GetField(1) as TElASN1ConstrainedTag;
                            curveTag.AddField(false);
                            SBASN1Tree.__Global.ASN1WriteInteger(curveTag.GetField(0) as TElASN1SimpleTag, keymat.M);
                            curveTag.AddField(false);
                            curveTag.GetField(1).TagId = SBASN1.__Global.SB_ASN1_OID;
                            // If either K2 or K3 is 0, only K1 is written under
                            // SB_OID_FLD_BASIS_T; e.g. K1 = 9, K2 = 0 gives a single INTEGER 9.
                            // Otherwise all three go into a SEQUENCE under SB_OID_FLD_BASIS_P.
                            if (keymat.K2 == 0 || keymat.K3 == 0)
                            {
                                (curveTag.GetField(1) as TElASN1SimpleTag).Content = SBConstants.__Global.SB_OID_FLD_BASIS_T;                            
                                curveTag.AddField(false);
                                SBASN1Tree.__Global.ASN1WriteInteger(curveTag.GetField(2) as TElASN1SimpleTag, keymat.K1);
                            }
                            else
                            {
                                (curveTag.GetField(1) as TElASN1SimpleTag).Content = SBConstants.__Global.SB_OID_FLD_BASIS_P;
                                curveTag.AddField(true);
                                curveTag.GetField(2).TagId = SBASN1.__Global.SB_ASN1_SEQUENCE;
                                curveTag = curveTag.GetField(2) as TElASN1ConstrainedTag;
                                curveTag.AddField(false);
                                curveTag.AddField(false);
                                curveTag.AddField(false);
                                SBASN1Tree.__Global.ASN1WriteInteger(curveTag.GetField(0) as TElASN1SimpleTag, keymat.K1);
                                SBASN1Tree.__Global.ASN1WriteInteger(curveTag.GetField(1) as TElASN1SimpleTag, keymat.K2);
                                SBASN1Tree.__Global.ASN1WriteInteger(curveTag.GetField(2) as TElASN1SimpleTag, keymat.K3);
                            }
                        }
                        else
                            return result;
                        
                        // Field 2 is the curve SEQUENCE with A and B as OCTET STRINGs and an
                        // optional seed BIT STRING.
                        tag.AddField(true);
                        tag.GetField(2).TagId = SBASN1.__Global.SB_ASN1_SEQUENCE;
                        curveTag = tag.GetField(2) as TElASN1ConstrainedTag;
                        curveTag.AddField(false);
                        curveTag.GetField(0).TagId = SBASN1.__Global.SB_ASN1_OCTETSTRING;
                        (curveTag.GetField(0) as TElASN1SimpleTag).Content = keymat.A;
                        curveTag.AddField(false);
                        curveTag.GetField(1).TagId = SBASN1.__Global.SB_ASN1_OCTETSTRING;
                        (curveTag.GetField(1) as TElASN1SimpleTag).Content = keymat.B;
                        if (FECParams.Seed != null && FECParams.Seed.Length > 0)
                        {
                            curveTag.AddField(false);
                            curveTag.GetField(2).TagId = SBASN1.__Global.SB_ASN1_BITSTRING;
                            // The seed is a BIT STRING, whose content opens with its count of unused bits.
                            byte[] seed = new byte[keymat.Seed.Length + 1];
                            SBUtils.__Global.Move(keymat.Seed, 0, seed, 1, keymat.Seed.Length);
                            (curveTag.GetField(2) as TElASN1SimpleTag).Content = seed;
                        }
                        // Field 3 is the base point as an OCTET STRING and field 4 the order N as
                        // an INTEGER, both taken as raw content bytes.
                        tag.AddField(false);
                        (tag.GetField(3) as TElASN1SimpleTag).TagId = SBASN1.__Global.SB_ASN1_OCTETSTRING;
                        (tag.GetField(3) as TElASN1SimpleTag).Content = keymat.Base;
                        tag.AddField(false);
                        (tag.GetField(4) as TElASN1SimpleTag).TagId = SBASN1.__Global.SB_ASN1_INTEGER;
                        (tag.GetField(4) as TElASN1SimpleTag).Content = keymat.N;
                        // The cofactor is written only when H > 0, so the field after N may be
                        // either H or the hash entry.
                        if (keymat.H > 0)
                        {
                            tag.AddField(false);
                            SBASN1Tree.__Global.ASN1WriteInteger(tag.GetField(5) as TElASN1SimpleTag, keymat.H);
                        }
                        if (keymat.HashAlgorithm != 32767)
                        {
                            // AddField's returned index is used because the hash entry lands at 5
                            // or 6 depending on whether H was written.
                            int hashIdx = tag.AddField(true);
                            (tag.GetField(hashIdx) as TElASN1ConstrainedTag).TagId = SBASN1.__Global.SB_ASN1_SEQUENCE;
                            (tag.GetField(hashIdx) as TElASN1ConstrainedTag).AddField(false);
                            (tag.GetField(hashIdx) as TElASN1ConstrainedTag).AddField(false);
                            ((tag.GetField(hashIdx) as TElASN1ConstrainedTag).GetField(0) as TElASN1SimpleTag).TagId = SBASN1.__Global.SB_ASN1_OID;
                            ((tag.GetField(hashIdx) as TElASN1ConstrainedTag).GetField(0) as TElASN1SimpleTag).Content = SBUtils.__Global.CloneBuffer(SBUtils.__Global.GetOIDByHashAlgorithm(keymat.HashAlgorithm));
                            ((tag.GetField(hashIdx) as TElASN1ConstrainedTag).GetField(1) as TElASN1SimpleTag).TagId = SBASN1.__Global.SB_ASN1_NULL;
                        }
                        // Two-call save: the first call with size 0 gets the length, then result
                        // is resized and filled.
                        int size = 0;
                        tag.SaveToBuffer(ref result, ref size);
                        SBUtils.__Global.SetLength(ref result, size);
                        tag.SaveToBuffer(ref result, ref size);
                    }                
                    finally {object obj = (object)(tag);SBUtils.__Global.FreeAndNil(ref obj);tag = obj as TElASN1ConstrainedTag;}
                }
            }
            
            return result;
        }

        /// <summary>
        /// Saves the EC public key through the key material's own SavePublic with the two-call size
        /// protocol and wraps the bytes in a BIT STRING.
        /// </summary>
        protected internal byte[] WriteECPublicKey()
        {
            byte[] buffer;
            int size;
            buffer = null;
            if (!(FKeyMaterial is TElECKeyMaterial))
            {
                return SBUtils.__Global.EmptyBuffer;
            }
            
            size = 0;
            (FKeyMaterial as TElECKeyMaterial).SavePublic(ref buffer, 0, ref size);
            SBUtils.__Global.SetLength(ref buffer, size);
            (FKeyMaterial as TElECKeyMaterial).SavePublic(ref buffer, 0, ref size);
            return SBASN1.__Global.WriteBitString(buffer);
        }

        /// <summary>
        /// Same shape as the DSA writer: Y as an INTEGER, wrapped in a BIT STRING, or EmptyBuffer
        /// for non-DH key material.
        /// </summary>
        protected internal byte[] WriteDHPublicKey()
        {
            byte[] y;
            byte[] result;
            if (!(FKeyMaterial is TElDHKeyMaterial))
            {
                result = SBUtils.__Global.EmptyBuffer;
                return result;
            }

            y = (FKeyMaterial as TElDHKeyMaterial).Y;
            result = SBASN1.__Global.WriteInteger(y, SBASN1.__Global.SB_ASN1_INTEGER);
            return SBASN1.__Global.WriteBitString(result);
        }

        /// <summary>
        /// Treats the whole Value as ASCII text and emits a one-element SEQUENCE holding the
        /// built-in standard attributes; with .NET's ASCII decoder, bytes above 127 turn into '?'.
        /// </summary>
        protected internal byte[] WriteORAddress(byte[] Value)
        {
            byte[][] buffers = null;
            SBUtils.__Global.SetLength(ref buffers, 1);
            buffers[0] = WriteBuiltInStandardAttributes(System.Text.Encoding.ASCII.GetString(Value));
            return SBASN1.__Global.WriteSequence(buffers);
        }

        /// <summary>
        /// Writes Value as a PrintableString, wraps it under identifier octet 97 via
        /// WritePrimitive, and places that single element in a SEQUENCE.
        /// </summary>
        protected internal byte[] WriteBuiltInStandardAttributes(string Value)
        {
            byte[][] buffers = null;
            SBUtils.__Global.SetLength(ref buffers, 1);
            byte[] printable = SBASN1.__Global.WritePrintableString(Value);
            buffers[0] = SBASN1.__Global.WritePrimitive(97, printable);
            return SBASN1.__Global.WriteSequence(buffers);
        }

        /// <summary>
        /// Builds a PolicyInformation SEQUENCE: the policy OID, followed by a qualifiers SEQUENCE
        /// only when at least one qualifier was produced.
        /// </summary>
        protected internal byte[] WritePolicyInformation(SBX509Ext.TElSinglePolicyInformation P)
        {
            System.Collections.ArrayList sequence;
            System.Collections.ArrayList qualifiers;
            System.Collections.ArrayList cpsText;
            sequence = new System.Collections.ArrayList();
            qualifiers = new System.Collections.ArrayList();
            cpsText = new System.Collections.ArrayList();
            sequence.Add(SBASN1.__Global.WriteOID(P.PolicyIdentifier));
            // A CPS qualifier is the CPS OID plus the URI as an IA5String, added only for a
            // non-empty CPSURI.
            if (P.CPSURI != null && P.CPSURI.Length > 0)
            {
                cpsText.Add(SBASN1.__Global.WriteOID(SBConstants.__Global.SB_POLQUAL_CPSURI));
                cpsText.Add(SBASN1.__Global.WriteStringPrimitive(SBASN1.__Global.SB_ASN1_IA5STRING, P.CPSURI));
                qualifiers.Add(SBASN1.__Global.WriteSequence(cpsText));
            }
            
            // cpsText is cleared and reused for the user-notice qualifier, so its count afterwards
            // tells whether any notice content followed the OID.
            cpsText.Clear();
            System.Collections.ArrayList noticeText = new System.Collections.ArrayList();
            System.Collections.ArrayList noticeRef = new System.Collections.ArrayList();
            System.Collections.ArrayList nums = new System.Collections.ArrayList();
            try {
                cpsText.Add(SBASN1.__Global.WriteOID(SBConstants.__Global.SB_POLQUAL_USERNOTICE));
                // RFC 5280: noticeRef needs an organization, and both parts of a notice are optional.
                if (P.UserNotice.Organization != null && P.UserNotice.Organization.Length > 0)
                {
                    noticeRef.Add(SBASN1.__Global.WriteStringPrimitive(SBASN1.__Global.SB_ASN1_IA5STRING, P.UserNotice.Organization));
                    // Each notice number becomes its own INTEGER; with zero numbers an empty
                    // SEQUENCE is still written after the organization.
                    for (int i = 0; i <= P.UserNotice.NoticeNumbersCount - 1; i++)
                    {
                        nums.Add(SBASN1.__Global.WriteInteger(P.UserNotice[i], SBASN1.__Global.SB_ASN1_INTEGER));
                    }
                    
                    noticeRef.Add(SBASN1.__Global.WriteSequence(nums));
                    noticeText.Add(SBASN1.__Global.WriteSequence(noticeRef));
                }
                if (P.UserNotice.ExplicitText != null && P.UserNotice.ExplicitText.Length > 0)
                    noticeText.Add(SBASN1.__Global.WriteVisibleString(P.UserNotice.ExplicitText));
                if (noticeText.Count > 0)
                    cpsText.Add(SBASN1.__Global.WriteSequence(noticeText));
            }            
            finally {object obj = (object)(noticeText);SBUtils.__Global.FreeAndNil(ref obj);noticeText = obj as System.Collections.ArrayList;
                obj = (object)(noticeRef);SBUtils.__Global.FreeAndNil(ref obj);noticeRef = obj as System.Collections.ArrayList;
                obj = (object)(nums);SBUtils.__Global.FreeAndNil(ref obj);nums = obj as System.Collections.ArrayList;}
            // Count > 1 means notice content was added after the OID; with neither organization
            // nor explicit text the count stays 1 and no user-notice qualifier is emitted.
            if (cpsText.Count > 1)
                qualifiers.Add(SBASN1.__Global.WriteSequence(cpsText));
            // policyQualifiers is optional and, when present, holds at least one qualifier.
            if (qualifiers.Count > 0)
                sequence.Add(SBASN1.__Global.WriteSequence(qualifiers));
            return SBASN1.__Global.WriteSequence(sequence);
        }

        /// <summary>
        /// Builds a DistributionPoint SEQUENCE from the parts flagged in P.Included: bit 1 the name
        /// as [0], bit 4 the reasons as [1], bit 2 the CRL issuer as [2], emitted in that order.
        /// With no flagged parts, an empty SEQUENCE results.
        /// </summary>
        protected internal byte[] WriteDistributionPoint(SBX509Ext.TElDistributionPoint P)
        {
            byte[][] buffers = null;
            byte[] buf = null;
            ushort flags;
            SBASN1Tree.TElASN1ConstrainedTag tgd;
            int tmpSize;
            SBUtils.__Global.SetLength(ref buffers, 0);
            if ((P.Included & 1) == 1)
            {
                // An empty name list is skipped even when its Included bit is set.
                if (P.Name.Count > 0)
                {
                    tgd = new SBASN1Tree.TElASN1ConstrainedTag();
                    try {
                        P.Name.SaveToTag(tgd);
                        tmpSize = 0; 
                        tgd.SaveToBuffer(ref buf, ref tmpSize);
                        SBUtils.__Global.SetLength(ref buf, tmpSize);
                        tgd.SaveToBuffer(ref buf, ref tmpSize);
                        SBUtils.__Global.SetLength(ref buf, tmpSize);
                        // Overwriting the first identifier byte with 160 (context class 128 +
                        // constructed 32 + tag 0) turns the saved names into the implicitly tagged
                        // full-name [0].
                        buf[0] = 160;
                    }                    
                    finally {object obj = (object)(tgd);SBUtils.__Global.FreeAndNil(ref obj);tgd = obj as SBASN1Tree.TElASN1ConstrainedTag;}
                    SBUtils.__Global.SetLength(ref buffers, 1);
                    // The retagged names are then wrapped again in an outer constructed [0], so
                    // the output nests [0] inside [0].
                    buffers[0] = SBASN1.__Global.WritePrimitive((byte) (0 + 32 + 128), buf);
                }
                
            }
            
            if ((P.Included & 4) == 4)
            {
                // Reason bits 1 and 128 through 1024 keep their positions, while bits 2 through 64
                // are mirrored: 2→64, 4→32, 8→16, 16→8, 32→4, 64→2. For example, ReasonFlags = 6
                // gives flags = 96. Bits not listed are dropped.
                flags = 0;
                if ((P.ReasonFlags & 1024) == 1024)
                {
                    flags |= 1024;
                }
                
                if ((P.ReasonFlags & 512) == 512)
                {
                    flags |= 512;
                }
                
                if ((P.ReasonFlags & 256) == 256)
                {
                    flags |= 256;
                }
                
                if ((P.ReasonFlags & 128) == 128)
                {
                    flags |= 128;
                }
                
                if ((P.ReasonFlags & 1) == 1)
                {
                    flags |= 1;
                }

                if ((P.ReasonFlags & 2) == 2)
                {
                    flags |= 64;
                }

                if ((P.ReasonFlags & 4) == 4)
                {
                    flags |= 32;
                }

                if ((P.ReasonFlags & 8) == 8)
                {
                    flags |= 16;
                }

                if ((P.ReasonFlags & 16) == 16)
                {
                    flags |= 8;
                }

                if ((P.ReasonFlags & 32) == 32)
                {
                    flags |= 4;
                }

                if ((P.ReasonFlags & 64) == 64)
                {
                    flags |= 2;
                }
                // The 16-bit flags are turned into bytes and encoded as a BIT STRING.
                buf = SBASN1.__Global.WriteBitString(SBUtils.__Global.GetByteArrayFromWord(flags));
                // Replacing the BIT STRING identifier with 129 (context class 128 + tag 1,
                // primitive) implicitly tags it as [1] while keeping its content.
                buf[0] = 1 + 128;
                // Grows buffers by one and stores into the new last slot, so this appends after
                // the name entry if one was written.
                SBUtils.__Global.SetLength(ref buffers, ((buffers != null) ? ((System.Array)buffers).Length : (0)) + 1);
                buffers[((buffers != null) ? ((System.Array)buffers).Length : (0)) - 1] = buf;
            }
            
            // The CRL issuer is written only when its Included bit is set and it holds at least
            // one name.
            if ((P.Included & 2) == 2 && P.CRLIssuer.Count > 0)
            {
                tgd = new SBASN1Tree.TElASN1ConstrainedTag();
                try {
                    P.CRLIssuer.SaveToTag(tgd);
                    tmpSize = 0;
                    tgd.SaveToBuffer(ref buf, ref tmpSize);
                    SBUtils.__Global.SetLength(ref buf, tmpSize);
                    tgd.SaveToBuffer(ref buf, ref tmpSize);
                    SBUtils.__Global.SetLength(ref buf, tmpSize);
                    // 2 + 32 + 128 retags the saved names as constructed context tag [2].
                    buf[0] = 2 + 32 + 128;
                }                
                finally {object obj = (object)(tgd);SBUtils.__Global.FreeAndNil(ref obj);tgd = obj as SBASN1Tree.TElASN1ConstrainedTag;}
                SBUtils.__Global.SetLength(ref buffers, ((buffers != null) ? ((System.Array)buffers).Length : (0)) + 1);
                buffers[((buffers != null) ? ((System.Array)buffers).Length : (0)) - 1] = buf;
            }
            return SBASN1.__Global.WriteSequence(buffers);
        }

        /// <summary>
        /// Each entry becomes a SET holding one SEQUENCE of its OID and its value as a
        /// PrintableString, so every relative name carries exactly one attribute; a name with Count
        /// 0 gives an empty SEQUENCE.
        /// </summary>
        protected internal byte[] WriteName(SBRDN.TElRelativeDistinguishedName Name)
        {
            byte[][] buffers = new byte[Name.Count][];
            byte[][] set = new byte[2][];
            byte[][] sequence = new byte[1][];

            // set and sequence are reused across iterations and overwritten before each write.
            for (int i = 0; i <= Name.Count - 1; i++)
            {
                set[0] = SBASN1.__Global.WriteOID(Name.get_OIDs(i));
                set[1] = SBASN1.__Global.WritePrintableString(Name[i]);
                sequence[0] = SBASN1.__Global.WriteSequence(set);
                buffers[i] = SBASN1.__Global.WriteSet(sequence);
            }

            return SBASN1.__Global.WriteSequence(buffers);
        }

        /// <summary>
        /// Follows the size protocol: if Size is too small it returns false and sets Size to the
        /// needed length; otherwise it copies into P and sets Size to the bytes written.
        /// </summary>
        protected internal bool InternalSaveToBuffer(ref byte[] P, ref int Size)
        {
            byte[][] bufs = null;
            byte[] ss;
            bool result = false;
            // Without FGenerate, the FAllSize bytes already held in FPData are copied unchanged.
            if (!(FGenerate))
            {
                if (Size < FAllSize)
                {
                    Size = FAllSize;
                    result = false;
                }
                else
                {
                    Size = FAllSize;
                    SBUtils.__Global.Move(FPData, 0, P, 0, FAllSize);
                    result = true;
                }
            }
            else
            {
                // In generate mode, the TBS part is built first because its bytes are passed to
                // WriteSignatureValue; the output is rebuilt on every call, including the sizing
                // call.
                SBUtils.__Global.SetLength(ref bufs, 3);
                bufs[0] = WriteTBSCertificate();
                bufs[1] = WriteSignatureAlgorithm();
                bufs[2] = WriteSignatureValue(bufs[0]);
                ss = SBASN1.__Global.WriteSequence(bufs);
                // A null result from WriteSequence is measured as length 0.
                if (((ss != null) ? ((System.Array)ss).Length : (0)) > Size)
                {
                    result = false; Size = ((ss != null) ? ((System.Array)ss).Length : (0));
                }
                else
                {
                    SBUtils.__Global.Move(ss, 0, P, 0, ((ss != null) ? ((System.Array)ss).Length : (0)));
                    Size = ((ss != null) ? ((System.Array)ss).Length : (0));
                    result = true;
                }
            }
            return result;
        }

        /// <summary>
        /// Blanks the issuer and subject name fields, empties both RDN lists, frees the key
        /// material and empties the signature value.
        /// </summary>
        protected internal void ClearData()
        {
            FIssuerName.Country = "";
            FIssuerName.StateOrProvince = "";
            FIssuerName.Locality = "";
            FIssuerName.Organization = "";
            FIssuerName.OrganizationUnit = "";
            FIssuerName.CommonName = "";
            FIssuerName.EMailAddress = "";
            FSubjectName.Country = "";
            FSubjectName.StateOrProvince = "";
            FSubjectName.Locality = "";
            FSubjectName.Organization = "";
            FSubjectName.OrganizationUnit = "";
            FSubjectName.CommonName = "";
            FSubjectName.EMailAddress = "";
            // With FAllSize at 0, a later non-generate save copies zero bytes.
            FAllSize = 0;
            FIssuerRDN.Count = 0;
            FSubjectRDN.Count = 0;
            FGeneratingFromRequest = false;
            // FreeAndNil works on an object reference, so the result is cast back to store it in
            // FKeyMaterial.
            if (FKeyMaterial != null) {
                object obj = (object)(FKeyMaterial);
                SBUtils.__Global.FreeAndNil(ref obj);
                FKeyMaterial = obj as SBPublicKeyCrypto.TElPublicKeyMaterial;
            }
            SBUtils.__Global.SetLength(ref FSignatureValue, 0);
        }

        /// <summary>
        /// Raised unconditionally with a fixed message.
        /// </summary>
        protected internal void RaiseInvalidCertificateException()
        {
            throw new SBX509Ext.EElCertificateError("No X.509 certificate data found");
        }
        /// <summary>
        /// Parses a DER-encoded signature made of one SEQUENCE with exactly two primitive INTEGERs
        /// and copies their raw contents into R and S. It returns false on load failure or any
        /// other shape, and R and S are only resized on success.
        /// </summary>
        protected internal bool ParseDSSSignature(byte[] P, int Size, ref byte[] R, ref byte[] S)
        {
            SBASN1Tree.TElASN1ConstrainedTag tag;
            byte[] ss = null;
            bool result;
            tag = new SBASN1Tree.TElASN1ConstrainedTag();
            // Only the first Size bytes of P are copied into a fresh buffer before parsing.
            SBUtils.__Global.SetLength(ref ss, Size);
            SBUtils.__Global.Move(P, 0, ss, 0, Size);
            result = tag.LoadFromBuffer(ss);
            if (result)
            {
                // The top level must hold exactly one constructed SEQUENCE; trailing elements make
                // the parse fail.
                if ((tag.Count != 1 || !(tag.GetField(0).IsConstrained)) || tag.GetField(0).TagId != SBASN1.__Global.SB_ASN1_SEQUENCE)
                {
                    result = false;
                }
                else
                {
                    SBASN1Tree.TElASN1ConstrainedTag tmpSeq = tag.GetField(0) as SBASN1Tree.TElASN1ConstrainedTag;
                    if ((tmpSeq.Count != 2 || tmpSeq.GetField(0).IsConstrained || tmpSeq.GetField(1).IsConstrained) || (tmpSeq.GetField(0).TagId != SBASN1.__Global.SB_ASN1_INTEGER) || tmpSeq.GetField(1).TagId != SBASN1.__Global.SB_ASN1_INTEGER)
                    {
                        result = false;
                    }
                    else
                    {
                        // Null INTEGER content is treated as length 0, so R or S can come back
                        // empty.
                        SBUtils.__Global.SetLength(ref R, ((tmpSeq.GetField(0) as SBASN1Tree.TElASN1SimpleTag).Content != null) ? ((System.Array)(tmpSeq.GetField(0) as SBASN1Tree.TElASN1SimpleTag).Content).Length : (0));
                        SBUtils.__Global.SetLength(ref S, ((tmpSeq.GetField(1) as SBASN1Tree.TElASN1SimpleTag).Content != null) ? ((System.Array)(tmpSeq.GetField(1) as SBASN1Tree.TElASN1SimpleTag).Content).Length : (0));
                        SBUtils.__Global.Move((tmpSeq.GetField(0) as SBASN1Tree.TElASN1SimpleTag).Content, 0, R, 0, ((tmpSeq.GetField(0) as SBASN1Tree.TElASN1SimpleTag).Content != null) ? ((System.Array)(tmpSeq.GetField(0) as SBASN1Tree.TElASN1SimpleTag).Content).Length : (0));
                        SBUtils.__Global.Move((tmpSeq.GetField(1) as SBASN1Tree.TElASN1SimpleTag).Content, 0, S, 0, ((tmpSeq.GetField(1) as SBASN1Tree.TElASN1SimpleTag).Content != null) ? ((System.Array)(tmpSeq.GetField(1) as SBASN1Tree.TElASN1SimpleTag).Content).Length : (0));
                        result = true;
                    }
                }
            }
            return result;
        }

        protected internal void SetupOriginalKeyMaterial()
        {
        }

        /// <summary>
        /// True only for PublicKeyAlgorithm values 0 and 12.
        /// </summary>
        protected internal bool GetCanEncrypt()
        {
            return PublicKeyAlgorithm == 0 || PublicKeyAlgorithm == 12;
        }

        /// <summary>
        /// True only for PublicKeyAlgorithm values 0, 4, 11 and 21.
        /// </summary>
        protected internal bool GetCanSign()
        {
            return PublicKeyAlgorithm == 0 || PublicKeyAlgorithm == 4 ||
                PublicKeyAlgorithm == 11 || PublicKeyAlgorithm == 21;
        }

        /// <summary>
        /// Reads the version from the TBS certificate data, narrowed to a byte.
        /// </summary>
        protected internal byte GetVersion()
        {
          return (byte) FtbsCertificate.FVersion;
        }

        protected internal void SetVersion(byte Value)
        {
          FtbsCertificate.FVersion = Value;
        }

        /// <summary>
        /// Returns the stored array reference itself, so changes by the caller affect the
        /// certificate data.
        /// </summary>
        protected internal byte[] GetSerialNumber()
        {
          return FtbsCertificate.FSerialNumber;
        }

        protected internal void SetSerialNumber(byte[] Value)
        {
          FtbsCertificate.FSerialNumber = Value;
        }

        protected internal SBStringList.TElStringList GetIssuer()
        {
          return FtbsCertificate.FIssuer;
        }

        protected internal SBStringList.TElStringList GetSubject()
        {
          return FtbsCertificate.FSubject;
        }

        protected internal byte[] GetIssuerUniqueID()
        {
          return FtbsCertificate.FIssuerUniqueID;
        }

        protected internal byte[] GetSubjectUniqueID()
        {
          return FtbsCertificate.FSubjectUniqueID;
        }

        /// <summary>
        /// With no key material this reports false.
        /// </summary>
        protected internal bool GetPrivateKeyExtractable()
        {
            return (FKeyMaterial!= null) ? FKeyMaterial.Exportable : false;
        }

        /// <summary>
        /// Reports the key material's SecretKey flag, or false when there is no key material.
        /// </summary>
        protected internal bool GetPrivateKeyExists()
        {
            if (FKeyMaterial!= null)
                return FKeyMaterial.SecretKey;
            else
                return false;
        }

        #endregion
    }
    #endregion
}
