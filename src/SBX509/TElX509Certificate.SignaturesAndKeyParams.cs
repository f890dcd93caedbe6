/*
 * Extends TElX509Certificate with signature checks and with export of public-key and signature
 * parameters. Validate checks a self-signed certificate against its own key, and ValidateWithCA
 * checks it against an issuer's key. Both choose a verifier from algorithm codes and run it over
 * the stored signed byte range, FPData from FCertificateOffset for FCertificateSize bytes. The
 * Get*Params and GetPublicKeyBlob methods use a size-query convention: an undersized buffer gets
 * the needed sizes back and false. Sign and Verify wrap this certificate in a temporary memory
 * storage and pass it to a message signer or verifier, freeing both afterwards.
 */
namespace SBX509 {
    using SBUtils;
    using SBPublicKeyCrypto;
    using SBMessages;
    using SBAlgorithmIdentifier;
    using SBX509Ext;
    using SBCustomCertStorage;
     
    /* TElX509Certificate */
	public partial class TElX509Certificate : TSBControlBase {
            
             /// <summary>
             /// Checks a self-signed certificate's signature with its own FKeyMaterial and returns
             /// true only on pkvrSuccess. It returns false for a certificate that is not
             /// self-signed, for an unhandled key or signature algorithm code, and whenever any
             /// exception is raised inside the try.
             /// </summary>
             public bool Validate()
            {
                bool result = false;
				// The license check runs before the try, so whatever it raises reaches the caller
				// and is not turned into false.
				__Global.CheckLicenseKey();
				try
				{
                    // Only a self-signed certificate carries its own verifying key, so any other
                    // returns false before a verifier is built.
                    if (!SelfSigned)
                        return false;
                    // The PSS path is taken when the signature algorithm code is 11 and the
                    // subject key algorithm code is 0 or 11. The || joins the two && pairs, so
                    // each pair is tested on its own.
                    if (((FtbsCertificate.FSubjectPublicKeyInfo.PublicKeyAlgorithm == 0) && 
						(FtbsCertificate.FSignature.Algorithm == 11))||
						(FtbsCertificate.FSubjectPublicKeyInfo.PublicKeyAlgorithm == 11) &&
						(FtbsCertificate.FSignature.Algorithm == 11))
                    {
                        // Salt size and hash algorithm come from FSignature cast to
                        // TElRSAPSSSignParameters and are written onto this certificate's own key
                        // material before it is given to the verifier. A failed cast throws, and
                        // the outer catch returns false.
                        TElRSAPublicKeyCrypto Verifier = new TElRSAPublicKeyCrypto(FCryptoProvider);
                        try
                        {
                            ((TElRSAKeyMaterial)FKeyMaterial).SaltSize = ((TElRSAPSSSignParameters)FtbsCertificate.FSignature).SaltSize;
                            ((TElRSAKeyMaterial)FKeyMaterial).HashAlgorithm = ((TElRSAPSSSignParameters)FtbsCertificate.FSignature).HashAlgorithm;
                            Verifier.KeyMaterial = FKeyMaterial;
                            Verifier.InputIsHash = false;
                            Verifier.CryptoType = TSBRSAPublicKeyCryptoType.rsapktPSS;
                            // The verifier hashes the raw signed range itself, because InputIsHash
                            // is false. A null Signature is passed with length 0 rather than
                            // dereferenced.
                            result = Verifier.VerifyDetached(FPData, FCertificateOffset, FCertificateSize, Signature, 0,
                                Signature != null ? Signature.Length : 0) == TSBPublicKeyVerificationResult.pkvrSuccess;
                        }
                        finally 
                        {
                            // FreeAndNil takes a ref object, so the typed local goes through an
                            // object-typed temporary and is cast back afterwards. The same pattern
                            // frees every verifier, signer and storage in this file.
                            object tempVerifier = Verifier;
                            __Global.FreeAndNil(ref tempVerifier);
                            Verifier = tempVerifier as TElRSAPublicKeyCrypto;
                        }                        
                        // The PSS branch returns here so that the plain RSA branch below never
                        // runs again for a key with algorithm code 0.
                        return result;
                    }

					// Signature algorithm code 12 is rejected outright, before the key algorithm
					// is examined.
					if ((FtbsCertificate.FSignature != null)&&(FtbsCertificate.FSignature.Algorithm == 12))
						return false;

                    // Key algorithm code 0 is checked with the verifier's default crypto type, and
                    // the hash is chosen from the certificate's SignatureAlgorithm.
                    if (FtbsCertificate.FSubjectPublicKeyInfo.PublicKeyAlgorithm == 0)
                    {
                        TElRSAPublicKeyCrypto Verifier = new TElRSAPublicKeyCrypto(FCryptoProvider);
                        try
                        {
                            Verifier.KeyMaterial = FKeyMaterial;
                            Verifier.InputIsHash = false;
                            // The hash must match the one used at signing. It is derived from
                            // SignatureAlgorithm, not read from the key.
                            Verifier.HashAlgorithm = __Global.GetHashAlgorithmBySigAlgorithm(SignatureAlgorithm);
                            result = Verifier.VerifyDetached(FPData, FCertificateOffset, FCertificateSize, Signature, 0,
                                Signature != null ? Signature.Length : 0) == TSBPublicKeyVerificationResult.pkvrSuccess;
                        }
                        finally 
                        {
                            object tempVerifier = Verifier;
                            __Global.FreeAndNil(ref tempVerifier);
                            Verifier = tempVerifier as TElRSAPublicKeyCrypto;
                        }

                    }
                    else
                        if (FtbsCertificate.FSubjectPublicKeyInfo.PublicKeyAlgorithm == 4)
                    {
                        // Key algorithm code 4 uses a DSA verifier. No hash algorithm is set here,
                        // so the verifier's own default applies.
                        TElDSAPublicKeyCrypto Verifier = new TElDSAPublicKeyCrypto(FCryptoProvider);
                        try
                        {
                            Verifier.KeyMaterial = FKeyMaterial;
                            Verifier.InputIsHash = false;
                            result = Verifier.VerifyDetached(FPData, FCertificateOffset, FCertificateSize, Signature, 0,
                                Signature != null ? Signature.Length : 0) == TSBPublicKeyVerificationResult.pkvrSuccess;
                        }
                        finally 
                        {
                            object tempVerifier = Verifier;
                            __Global.FreeAndNil(ref tempVerifier);
                            Verifier = tempVerifier as TElDSAPublicKeyCrypto;
                        }
                    }
                    else
                        if (FtbsCertificate.FSubjectPublicKeyInfo.PublicKeyAlgorithm == 21)
                    {
                        // Key algorithm code 21 uses an ECDSA verifier built from
                        // SignatureAlgorithm. A hash is then set or left alone depending on that
                        // code.
                        TElECDSAPublicKeyCrypto Verifier = new TElECDSAPublicKeyCrypto(
                            SignatureAlgorithm,
                            FCryptoProvider
                        );
                        // For code 16 no hash is assigned and the verifier keeps its default.
                        // Every other code gets the hash mapped from SignatureAlgorithm.
                        if (SignatureAlgorithm != 16)
                            Verifier.HashAlgorithm = __Global.GetHashAlgorithmBySigAlgorithm(SignatureAlgorithm);
                        // Code 22 first receives the mapped hash from the line above, and this
                        // line then replaces it with the hash from FSignature read as
                        // TElECParameters.
                        if (SignatureAlgorithm == 22)
                            Verifier.HashAlgorithm = ((TElECParameters)FtbsCertificate.FSignature).HashAlgorithm;
                        try
                        {
                            Verifier.KeyMaterial = FKeyMaterial;
                            Verifier.InputIsHash = false;
                            result = Verifier.VerifyDetached(FPData, FCertificateOffset, FCertificateSize, Signature, 0,
                                Signature != null ? Signature.Length : 0) == TSBPublicKeyVerificationResult.pkvrSuccess;
                        }
                        finally
                        {
                            object tempVerifier = Verifier;
                            __Global.FreeAndNil(ref tempVerifier);
                            Verifier = tempVerifier as TElECDSAPublicKeyCrypto;
                        }
                    }
					else
						return false;
                }
                catch
                {
                    // Every exception, including bad casts and null parameters, is reported as an
                    // invalid signature instead of being raised.
                    return false;
                }
				// Reached only by the RSA, DSA and ECDSA branches, whose verification result is
				// held in result.
				return result;            
            }
            
             /// <summary>
             /// Checks this certificate's signature with the issuer's public key. The branch is
             /// chosen by the runtime type or code of this certificate's
             /// FSignatureAlgorithmIdentifier, and the CA key algorithm must fit that branch or
             /// false is returned. Unlike Validate, it neither checks the license nor requires a
             /// self-signed certificate, and any exception yields false.
             /// </summary>
             public bool ValidateWithCA(TElX509Certificate CACertificate)
            {
                bool result = false;
				try
				{
                    // The type checks run in order, so an identifier matching the RSA class is
                    // handled here even if a later test would also match it.
                    if (FSignatureAlgorithmIdentifier is TElRSAAlgorithmIdentifier) // PKCS#1 v1.5
                    {
                        // A CA whose key algorithm code is not 0 cannot verify this signature, so
                        // the method stops early with false.
                        if (CACertificate.FtbsCertificate.FSubjectPublicKeyInfo.PublicKeyAlgorithm != 0)
                        {
                            result = false;
                            return result;
                        }
                        TElRSAPublicKeyCrypto Verifier = new TElRSAPublicKeyCrypto(FCryptoProvider);
                        try
                        {
                            // The verifier takes the CA's KeyMaterial, not this certificate's,
                            // because the issuer's key made the signature.
                            Verifier.KeyMaterial = CACertificate.KeyMaterial;
                            Verifier.InputIsHash = false;
                            result = Verifier.VerifyDetached(FPData, FCertificateOffset, FCertificateSize, Signature, 0,
                                Signature != null ? Signature.Length : 0) == TSBPublicKeyVerificationResult.pkvrSuccess;
                        }
                        finally 
                        {
                            object tempVerifier = Verifier;
                            __Global.FreeAndNil(ref tempVerifier);
                            Verifier = tempVerifier as TElRSAPublicKeyCrypto;
                        }
                    }
                    else
                    if (FSignatureAlgorithmIdentifier is TElRSAPSSAlgorithmIdentifier) // PKCS#1 v2.1
                    {
						// A PSS signature is accepted from a CA key with algorithm code 0 or 11.
						if ((CACertificate.FtbsCertificate.FSubjectPublicKeyInfo.PublicKeyAlgorithm != 0)&&
							(CACertificate.FtbsCertificate.FSubjectPublicKeyInfo.PublicKeyAlgorithm != 11))
                        {
                            result = false;
                            return result;
                        }
                        int HashAlgorithm;
                        int SaltSize;
                        // Hash and salt come from the identifier stored in FtbsCertificate, the
                        // signed part. If that identifier is not a PSS identifier, false is
                        // returned before any verifier is created.
                        if (FtbsCertificate.FSignatureIdentifier is TElRSAPSSAlgorithmIdentifier)
                        {
                            HashAlgorithm = ((TElRSAPSSAlgorithmIdentifier)FtbsCertificate.FSignatureIdentifier).HashAlgorithm;
                            SaltSize = ((TElRSAPSSAlgorithmIdentifier)FtbsCertificate.FSignatureIdentifier).SaltSize;
                        }
						else
						{
							result = false;
							return result;
						}
						
                        TElRSAPublicKeyCrypto Verifier = new TElRSAPublicKeyCrypto(FCryptoProvider);
                        try
                        {
							// The crypto type is set to PSS first. The hash and salt are then
							// written onto the CA certificate's KeyMaterial after that material
							// has been handed to the verifier.
							Verifier.CryptoType = TSBRSAPublicKeyCryptoType.rsapktPSS;
                            Verifier.KeyMaterial = CACertificate.KeyMaterial;
                            ((TElRSAKeyMaterial)CACertificate.KeyMaterial).HashAlgorithm = HashAlgorithm;
                            ((TElRSAKeyMaterial)CACertificate.KeyMaterial).SaltSize = SaltSize;
                            Verifier.InputIsHash = false;
                            result = Verifier.VerifyDetached(FPData, FCertificateOffset, FCertificateSize, Signature, 0,
                                Signature != null ? Signature.Length : 0) == TSBPublicKeyVerificationResult.pkvrSuccess;
                        }
                        finally 
                        {
                            object tempVerifier = Verifier;
                            __Global.FreeAndNil(ref tempVerifier);
                            Verifier = tempVerifier as TElRSAPublicKeyCrypto;
                        }
                    }
					else
                    if (FSignatureAlgorithmIdentifier.Algorithm == 5)
                    {
                        // The DSA path accepts CA key algorithm codes 4 and 5. Any other code
                        // returns false.
                        if ((CACertificate.FtbsCertificate.FSubjectPublicKeyInfo.PublicKeyAlgorithm != 4) &&
                            (CACertificate.FtbsCertificate.FSubjectPublicKeyInfo.PublicKeyAlgorithm != 5))
                        {
                            result = false;
                            return result;
                        }
                        TElDSAPublicKeyCrypto Verifier = new TElDSAPublicKeyCrypto(FCryptoProvider);
                        try
                        {
                            Verifier.KeyMaterial = CACertificate.KeyMaterial;
                            Verifier.InputIsHash = false;
                            result = Verifier.VerifyDetached(FPData, FCertificateOffset, FCertificateSize, Signature, 0,
                                Signature != null ? Signature.Length : 0) == TSBPublicKeyVerificationResult.pkvrSuccess;
                        }
                        finally 
                        {
                            object tempVerifier = Verifier;
                            __Global.FreeAndNil(ref tempVerifier);
                            Verifier = tempVerifier as TElDSAPublicKeyCrypto;
                        }
                    }
					else
                    if (FSignatureAlgorithmIdentifier is TElECDSAAlgorithmIdentifier)
                    {
                        // An ECDSA-signed certificate needs a CA key with algorithm code 21.
                        if (CACertificate.FtbsCertificate.FSubjectPublicKeyInfo.PublicKeyAlgorithm != 21)
                        {
                            result = false;
                            return result;
                        }
                        // The verifier is built from the signature identifier's OID, and the hash
                        // comes from the same identifier. This differs from Validate, which
                        // derives both from SignatureAlgorithm.
                        TElECDSAPublicKeyCrypto Verifier = new TElECDSAPublicKeyCrypto(FSignatureAlgorithmIdentifier.AlgorithmOID, FCryptoProvider);
                        try
                        {
                            Verifier.InputIsHash = false;
                            Verifier.HashAlgorithm = ((TElECDSAAlgorithmIdentifier)FSignatureAlgorithmIdentifier).HashAlgorithm;
                            Verifier.KeyMaterial = CACertificate.KeyMaterial;
                            Verifier.InputIsHash = false;
                            result = Verifier.VerifyDetached(FPData, FCertificateOffset, FCertificateSize, Signature, 0,
                                Signature != null ? Signature.Length : 0) == TSBPublicKeyVerificationResult.pkvrSuccess;
                        }
                        finally 
                        {
                            object tempVerifier = Verifier;
                            __Global.FreeAndNil(ref tempVerifier);
                            Verifier = tempVerifier as TElECDSAPublicKeyCrypto;
                        }
                    }
                }
                catch
                {
                    // When no branch matched, result is still false from its initialiser, so an
                    // unknown algorithm also returns false.
                    result = false;
                }
				return result;
            }
            
            
            /// <summary>
            /// Copies the RSA modulus and public exponent into caller buffers. Example: with a
            /// 256-byte modulus and RSAModulusSize 0, it returns false and sets RSAModulusSize to
            /// 256. The caller then allocates and calls again. The arrays must really hold the
            /// sizes the caller claims, because only the passed sizes are compared.
            /// </summary>
            public bool GetRSAParams(ref byte[] RSAModulus, ref int RSAModulusSize,
                            ref byte[] RSAPublicKey, ref int RSAPublicKeySize)
            {
                // A non-RSA key raises EElCertificateError instead of returning false. False is
                // reserved for undersized buffers.
                if (!(FtbsCertificate.FSubjectPublicKeyInfo.EncryptionParameters is TElRSAEncryptionParameters))
                    throw new EElCertificateError("Certificate algorithm mismatch");
                TElRSAEncryptionParameters EncryptionParams = FtbsCertificate.FSubjectPublicKeyInfo.EncryptionParameters as TElRSAEncryptionParameters;
                // If either buffer is short, both required sizes are reported, so one retry can
                // size both arrays.
                if (RSAModulusSize < (EncryptionParams.FPublicModulus != null ? EncryptionParams.FPublicModulus.Length : 0) ||
                    RSAPublicKeySize < (EncryptionParams.FPublicExponent != null ? EncryptionParams.FPublicExponent.Length : 0))
                {
                    RSAModulusSize = EncryptionParams.FPublicModulus != null ? EncryptionParams.FPublicModulus.Length : 0;
                    RSAPublicKeySize = EncryptionParams.FPublicExponent != null ? EncryptionParams.FPublicExponent.Length : 0;
                    return false;
                }
                __Global.Move(EncryptionParams.FPublicModulus, 0, RSAModulus, 0,
                    EncryptionParams.FPublicModulus != null ? EncryptionParams.FPublicModulus.Length : 0);
                __Global.Move(EncryptionParams.FPublicExponent, 0, RSAPublicKey, 0,
                    EncryptionParams.FPublicExponent != null ? EncryptionParams.FPublicExponent.Length : 0);
                // On success the sizes are cut to the bytes actually written. A caller that passed
                // 300 for a 256-byte modulus gets 256 back.
                RSAModulusSize = EncryptionParams.FPublicModulus != null ? EncryptionParams.FPublicModulus.Length : 0;
                RSAPublicKeySize = EncryptionParams.FPublicExponent != null ? EncryptionParams.FPublicExponent.Length : 0;
                return true;
            }
            
             /// <summary>
             /// Splits this certificate's DSA signature value into R and S and copies them out. It
             /// uses the same size-query convention as GetRSAParams. The parameters list S before
             /// R, and each size belongs to its own array.
             /// </summary>
             public bool GetDSSSignatureParams(ref byte[] DSSS, ref int DSSSSize,
                                        ref byte[] DSSR, ref int DSSRSize)
            {
                // The check is made on the signature parameters, FSignature, not on the subject
                // key, so a DSA-signed certificate with another key type still passes it.
                if (!(FtbsCertificate.FSignature is TElDSAEncryptionParameters))
                    throw new EElCertificateError("Certificate algorithm mismatch");
				byte[] r = null, s = null;
                // If ParseDSSSignature reports failure, false is returned with the sizes
                // untouched. A caller cannot tell this apart from a short buffer except by seeing
                // no size change.
                if (!ParseDSSSignature(FSignatureValue, FSignatureValue != null ? FSignatureValue.Length : 0, ref r, ref s))
					return false;
				
                // If either buffer is short, both needed sizes are written and nothing is copied.
                if (DSSSSize < (s != null ? s.Length : 0) ||
                    DSSRSize < (r != null ? r.Length : 0))
                {
                    DSSSSize = s != null ? s.Length : 0;
                    DSSRSize = r != null ? r.Length : 0;
                    return false;
                }
                // Copies stay within r.Length and s.Length, so longer caller buffers keep their
                // trailing bytes unchanged.
                __Global.Move(r, 0, DSSR, 0, r != null ? r.Length : 0);
                __Global.Move(s, 0, DSSS, 0, s != null ? s.Length : 0);
                DSSSSize = s != null ? s.Length : 0;
                DSSRSize = r != null ? r.Length : 0;
                return true;
            }
            
             /// <summary>
             /// Copies the DSA domain values P, Q and G and the public value Y. It uses the
             /// size-query convention: a shortfall in any of the four reports all four sizes and
             /// returns false.
             /// </summary>
             public bool GetDSSParams(ref byte[] DSSP, ref int DSSPSize,
                               ref byte[] DSSQ, ref int DSSQSize,
                               ref byte[] DSSG, ref int DSSGSize,
                               ref byte[] DSSY, ref int DSSYSize)
            {
                if (!(FtbsCertificate.FSubjectPublicKeyInfo.EncryptionParameters is TElDSAEncryptionParameters))
                    throw new EElCertificateError("Certificate algorithm mismatch");
                TElDSAEncryptionParameters EncryptionParams = FtbsCertificate.FSubjectPublicKeyInfo.EncryptionParameters as TElDSAEncryptionParameters;
                // The four sizes are compared in the order P, Q, Y, G. The order makes no
                // difference, because any shortfall leads to the same result.
                if (DSSPSize < (EncryptionParams.P != null ? EncryptionParams.P.Length : 0) ||
                    DSSQSize < (EncryptionParams.Q != null ? EncryptionParams.Q.Length : 0) ||
                    DSSYSize < (EncryptionParams.Y != null ? EncryptionParams.Y.Length : 0) ||
                    DSSGSize < (EncryptionParams.G != null ? EncryptionParams.G.Length : 0))
                {
                    DSSPSize = EncryptionParams.P != null ? EncryptionParams.P.Length : 0;
                    DSSQSize = EncryptionParams.Q != null ? EncryptionParams.Q.Length : 0;
                    DSSGSize = EncryptionParams.G != null ? EncryptionParams.G.Length : 0;
                    DSSYSize = EncryptionParams.Y != null ? EncryptionParams.Y.Length : 0;
                    return false;
                }
                // Each copy uses the source length, so a null component copies zero bytes and
                // reports size 0.
                __Global.Move(EncryptionParams.P, 0, DSSP, 0, EncryptionParams.P != null ? EncryptionParams.P.Length : 0);
                __Global.Move(EncryptionParams.Q, 0, DSSQ, 0, EncryptionParams.Q != null ? EncryptionParams.Q.Length : 0);
                __Global.Move(EncryptionParams.G, 0, DSSG, 0, EncryptionParams.G != null ? EncryptionParams.G.Length : 0);
                __Global.Move(EncryptionParams.Y, 0, DSSY, 0, EncryptionParams.Y != null ? EncryptionParams.Y.Length : 0);
                DSSPSize = EncryptionParams.P != null ? EncryptionParams.P.Length : 0;
                DSSQSize = EncryptionParams.Q != null ? EncryptionParams.Q.Length : 0;
                DSSGSize = EncryptionParams.G != null ? EncryptionParams.G.Length : 0;
                DSSYSize = EncryptionParams.Y != null ? EncryptionParams.Y.Length : 0;
                return true;
            }
            
             /// <summary>
             /// Copies the Diffie-Hellman values P, G and Y. It follows the same check, report and
             /// copy steps as GetDSSParams, and raises EElCertificateError for a non-DH key.
             /// </summary>
             public bool GetDHParams(ref byte[] DHP, ref int DHPSize,
                                ref byte[] DHG, ref int DHGSize,
                                ref byte[] DHY, ref int DHYSize)
            {
                if (!(FtbsCertificate.FSubjectPublicKeyInfo.EncryptionParameters is TElDHEncryptionParameters))
                    throw new EElCertificateError("Certificate algorithm mismatch");
                TElDHEncryptionParameters EncryptionParams = FtbsCertificate.FSubjectPublicKeyInfo.EncryptionParameters as TElDHEncryptionParameters;
                // A single short buffer is enough to return false, with all three needed sizes
                // filled in.
                if ((DHPSize < (EncryptionParams.P != null ? EncryptionParams.P.Length : 0)) ||
                    (DHGSize < (EncryptionParams.G != null ? EncryptionParams.G.Length : 0)) ||
                    (DHYSize < (EncryptionParams.Y != null ? EncryptionParams.Y.Length : 0)))
                {
                    DHPSize = EncryptionParams.P != null ? EncryptionParams.P.Length : 0;
                    DHGSize = EncryptionParams.G != null ? EncryptionParams.G.Length : 0;
                    DHYSize = EncryptionParams.Y != null ? EncryptionParams.Y.Length : 0;
                    return false;
                }
                __Global.Move(EncryptionParams.P, 0, DHP, 0, EncryptionParams.P != null ? EncryptionParams.P.Length : 0);
                __Global.Move(EncryptionParams.G, 0, DHG, 0, EncryptionParams.G != null ? EncryptionParams.G.Length : 0);
                __Global.Move(EncryptionParams.Y, 0, DHY, 0, EncryptionParams.Y != null ? EncryptionParams.Y.Length : 0);
                DHPSize = EncryptionParams.P != null ? EncryptionParams.P.Length : 0;
                DHGSize = EncryptionParams.G != null ? EncryptionParams.G.Length : 0;
                DHYSize = EncryptionParams.Y != null ? EncryptionParams.Y.Length : 0;
                return true;
            }
            
             /// <summary>
             /// Copies FPublicKeyBlob into Buffer when Size is large enough. Size always comes back
             /// as the blob length, whether the copy happened or not.
             /// </summary>
             public bool GetPublicKeyBlob(ref byte[] Buffer, ref int Size)
            {
                bool result;
                // A null blob counts as length 0, so it succeeds even with Size 0 and copies
                // nothing.
                if ((FPublicKeyBlob != null ? FPublicKeyBlob.Length : 0) > Size)
                    result = false;
                else
                {
                    __Global.Move(FPublicKeyBlob, 0, Buffer, 0, FPublicKeyBlob != null ? FPublicKeyBlob.Length : 0);
                    result = true;
                }
                Size = FPublicKeyBlob != null ? FPublicKeyBlob.Length : 0;
                return result;
            }
            
             /// <summary>
             /// Returns the public key blob in a new array of exact length, built with the
             /// size-query overload.
             /// </summary>
             public void GetPublicKeyBlob(out byte[] Buffer)
            {
                byte[] TempBuffer = default(byte[]);
                int TempSize = 0;
                // The first call passes Size 0 only to learn the blob length in TempSize, and its
                // boolean result is ignored.
                GetPublicKeyBlob(ref TempBuffer, ref TempSize);
                // TempBuffer is sized to the reported length, so the second call has room and
                // copies the whole blob.
                __Global.SetLength(ref TempBuffer, TempSize);
                GetPublicKeyBlob(ref TempBuffer, ref TempSize);
                // CloneBuffer hands back a separate copy of exactly TempSize bytes.
                Buffer = __Global.CloneBuffer(TempBuffer, 0, TempSize);
            }
            
             /// <summary>
             /// Signs InBuffer as a message with this certificate, returning true when the signer's
             /// Sign returns 0. OutBuffer and OutSize are passed straight to the signer, so their
             /// sizing rules are the signer's.
             /// </summary>
             public bool Sign(byte[] InBuffer, ref byte[] OutBuffer, ref int OutSize, bool Detached = false, bool IncludeCertificates = true)
            {
                bool result;
                TElMessageSigner signer;

                // A private memory storage holding only this certificate is the signer's
                // certificate source. Both objects are created without an owner and freed in the
                // finally block.
                TElMemoryCertStorage certStorage = new TElMemoryCertStorage(null);
                signer = new TElMessageSigner(null);
                try
                {
                    certStorage.Add(this, true);
                    signer.CertStorage = certStorage;
                    // The signer's hash is fixed to code 28929 and is not derived from the
                    // certificate's own algorithms.
                    signer.HashAlgorithm = 28929;
                    signer.IncludeCertificates = IncludeCertificates;
                    result = (signer.Sign(InBuffer, ref OutBuffer, ref OutSize, Detached)) == 0;
                }
                finally
                {
                    // The signer is freed before the storage it refers to.
                    object tempsigner = signer;
                    __Global.FreeAndNil(ref tempsigner);
                    signer = tempsigner as TElMessageSigner;
                    object tempcertStorage = certStorage;
                    __Global.FreeAndNil(ref tempcertStorage);
                    certStorage = tempcertStorage as TElMemoryCertStorage;
                }
                return result;
            }
            
             /// <summary>
             /// Range-based Sign: signs InCount bytes of InBuffer from InStartIndex into OutBuffer
             /// at OutStartIndex. It makes a sizing pass first and a real pass second. If OutCount
             /// is too small, OutCount is set to the needed size and false is returned without
             /// writing anything.
             /// </summary>
             public bool Sign(byte[] InBuffer, int InStartIndex, int InCount,
                    byte[] OutBuffer, int OutStartIndex, ref int OutCount, bool Detached = false, bool IncludeCertificates = true)
            {
                bool result;
                byte[] tmpIn = default(byte[]);
                byte[] tmpOut = default(byte[]);
                int tmpOutSz = 0;
                // tmpIn holds InCount bytes, and until the copy below they keep the values
                // SetLength leaves in them.
                __Global.SetLength(ref tmpIn, InCount);
                // The sizing pass signs tmpIn with an empty output and zero size, and only the
                // resulting tmpOutSz is used. Its return value is ignored.
                Sign(tmpIn, ref tmpOut, ref tmpOutSz, Detached, IncludeCertificates);
                // This check comes before the input is copied, so a short output buffer returns
                // false after only the sizing pass.
                if (tmpOutSz > OutCount)
                {
                    OutCount = tmpOutSz;
                    result = false;
                    return result;
                }
                // The caller's bytes are copied into tmpIn only now, so the second Sign call signs
                // the real input.
                __Global.Move(InBuffer, InStartIndex, tmpIn, 0, InCount);
                __Global.SetLength(ref tmpOut, tmpOutSz);
                // tmpOut was given the size from the sizing pass. OutBuffer is written only when
                // this pass succeeds, and OutCount is then set to the produced length.
                result = Sign(tmpIn, ref tmpOut, ref tmpOutSz, Detached, IncludeCertificates);
                if (result)
                {
                    __Global.Move(tmpOut, 0, OutBuffer, OutStartIndex, tmpOutSz);
                    OutCount = tmpOutSz;
                }
                return result;
            }
            
             /// <summary>
             /// Checks Signature against InBuffer, using this certificate as the only one in the
             /// verifier's storage. A detached signature is checked against InBuffer directly. An
             /// enveloping one is unpacked, and true requires a verifier result of 0 plus content
             /// equal to InBuffer.
             /// </summary>
             public bool Verify(byte[] InBuffer, byte[] Signature)
            {
                bool result = false;
                TElMemoryCertStorage certStorage = new TElMemoryCertStorage(null);
                TElMessageVerifier Verifier = new TElMessageVerifier(null);
                byte[] unpackedSignature = default(byte[]);
                int unpackedSignatureSize;
                try
                {
                    Verifier.CertStorage = certStorage;
                    certStorage.Add(this, true);
                    unpackedSignatureSize = 0;
                    // The form of Signature decides which path is taken, so InBuffer is used only
                    // as the detached content or as the value the unpacked content is compared
                    // with.
                    if (TElMessageVerifier.IsSignatureDetached(Signature))
                        result = Verifier.VerifyDetached(InBuffer, Signature) == 0;
                    else
                    {
                        __Global.SetLength(ref unpackedSignature, 0);
                        // The first Verify passes an empty buffer only to learn
                        // unpackedSignatureSize, and its result is ignored.
                        Verifier.Verify(Signature, ref unpackedSignature, ref unpackedSignatureSize);
                        __Global.SetLength(ref unpackedSignature, unpackedSignatureSize);
                        // The length is compared before the bytes. Example: a 10-byte InBuffer
                        // fails against 12 bytes of unpacked content even when the first 10 match.
                        // An empty InBuffer matches only empty content.
                        result = (Verifier.Verify(Signature, ref unpackedSignature, ref unpackedSignatureSize) == 0) &&
                            (((InBuffer != null ? InBuffer.Length : 0) == unpackedSignatureSize) && __Global.CompareMem(InBuffer, 0, unpackedSignature, 0));
                    }
                }
                finally
                {
                    // The storage is freed before the verifier, the reverse of the order used in
                    // Sign.
                    object tempcertStorage = certStorage;
                    __Global.FreeAndNil(ref tempcertStorage);
                    certStorage = tempcertStorage as TElMemoryCertStorage;
                    object tempVerifier = Verifier;
                    __Global.FreeAndNil(ref tempVerifier);
                    Verifier = tempVerifier as TElMessageVerifier;
                }
                return result;
            }
            
             /// <summary>
             /// Range-based Verify: copies the input and signature ranges into new arrays and calls
             /// the array overload, so the caller's buffers are not touched.
             /// </summary>
             public bool Verify(byte[] InBuffer, int InStartIndex, int InCount,
                               byte[] SigBuffer, int SigStartIndex, int SigCount)
            {
                byte[] IBuf = __Global.CloneBuffer(InBuffer, InStartIndex, InCount);
                byte[] SigBuf = __Global.CloneBuffer(SigBuffer, SigStartIndex, SigCount);
                return Verify(IBuf, SigBuf);
            }

	};
     
}
