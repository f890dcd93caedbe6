/*
 * Holds one X.509 certificate and either reads it from encoded bytes or builds and signs a new
 * one. Every certificate loader (DER, PEM, PFX, Clone) ends in LoadFromBuffer, which copies the
 * bytes into FPData and parses them through ReadCertificate, ReadCertificateFromASN and
 * SetupKeyMaterial, leaving public-only key material in FKeyMaterial. A private key is loaded
 * afterwards into that same material, and because every certificate load replaces FKeyMaterial,
 * the key must follow the certificate. Generation runs in order: GetKeyAndSignatureAlgorithm
 * splits an algorithm code, SetupAlgorithmIdentifiers builds the identifiers, GenerateKeyMaterial
 * creates the key, and FinishGeneration signs, serialises and reloads the result. The Write
 * methods produce the DER pieces the generation path assembles.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;
using System.Collections;

namespace SBX509
{
    [StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
    public partial class TElX509Certificate : SBUtils.TSBControlBase
    {
        private bool FDisposed;
        /// <summary>
        /// To-be-signed part of the certificate: parsing fills it, and the Write methods read
        /// version, validity and subject public key info back from it.
        /// </summary>
        protected TElTBSCertificate FtbsCertificate;
        protected TElEncryptionParameters FSignatureAlgorithm;
        protected SBAlgorithmIdentifier.TElAlgorithmIdentifier FSignatureAlgorithmIdentifier;
        protected TElRSAPSSSignParameters FPSSParams;
        protected TElRSAOAEPEncryptionParameters FOAEPParams;
        protected TElECParameters FECParams;
        protected SBCryptoProv.TElCustomCryptoProvider FCryptoProvider;
        protected SBPublicKeyCrypto.TElPublicKeyMaterial FSigningKey;
        /// <summary>
        /// Signature bits of a parsed certificate, stored without the unused-bits byte that starts
        /// the BIT STRING content.
        /// </summary>
        protected byte[] FSignatureValue;
        protected TName FIssuerName;
        protected TName FSubjectName;
        protected bool FNegativeSerial;
        protected byte FErrorCode;
        /// <summary>
        /// Copy of the encoded certificate; only the first FAllSize bytes are parsed, and Clone
        /// hands exactly that range to the destination.
        /// </summary>
        protected byte[] FPData;
        protected int FAllSize;
        /// <summary>
        /// Both reset to zero by ReadCertificate before each parse.
        /// </summary>
        protected int FCertificateSize;
        protected int FCertificateOffset;
        protected bool FGeneratingFromRequest;
        /// <summary>
        /// Generation-time identifiers and key: SetupAlgorithmIdentifiers creates the two
        /// identifiers, GenerateKeyMaterial fills FGenKeyMaterial, and FinishGeneration moves that
        /// key into FKeyMaterial and sets the field to null.
        /// </summary>
        protected SBAlgorithmIdentifier.TElAlgorithmIdentifier FGenPublicKeyAlgorithm;
        protected SBAlgorithmIdentifier.TElAlgorithmIdentifier FGenSignatureAlgorithm;
        protected SBPublicKeyCrypto.TElPublicKeyMaterial FGenKeyMaterial;
        protected TName FNewSubject;
        protected TName FNewIssuer;
        /// <summary>
        /// When true, FinishGeneration signs with FCACert's key and uses FCAKeyIdentifier as the
        /// authority key identifier; otherwise the certificate is signed with its own new key.
        /// </summary>
        protected bool FCAAvailable;
        /// <summary>
        /// Set by AdjustCACertificateProperties from the CA certificate.
        /// </summary>
        protected byte[] FCAKeyIdentifier;
        protected TElX509Certificate FCACert;
        /// <summary>
        /// SHA-1 of this certificate's public key, computed in FinishGeneration and used to fill
        /// empty key identifier extensions.
        /// </summary>
        protected byte[] FOurKeyIdentifier;
        /// <summary>
        /// Cleared in FinishGeneration's finally block, so it is false after any finish attempt,
        /// successful or not.
        /// </summary>
        protected bool FGenerate;
        protected SBX509Ext.TElCertificateExtensions FCertificateExtensions;
        /// <summary>
        /// Issuer and subject names: GetCertificateSelfSigned compares them, and
        /// AdjustCACertificateProperties overwrites the issuer with the CA's subject.
        /// </summary>
        protected SBRDN.TElRelativeDistinguishedName FIssuerRDN;
        protected SBRDN.TElRelativeDistinguishedName FSubjectRDN;
        protected bool FPreserveKeyMaterial;
        protected bool FStrictMode;
        protected bool FUseUTF8;
        protected SBPKIAsync.TElPublicKeyComputationToken FGenerationToken;
        /// <summary>
        /// Current key: public-only after a certificate parse, holding a secret after
        /// LoadKeyFromBuffer or generation. SetupKeyMaterial frees and replaces it on every
        /// certificate load.
        /// </summary>
        protected SBPublicKeyCrypto.TElPublicKeyMaterial FKeyMaterial;
        /// <summary>
        /// Public key bytes SetupKeyMaterial passes to LoadPublic; a null value is passed as length
        /// 0.
        /// </summary>
        protected byte[] FPublicKeyBlob;
        protected internal TElBaseCertStorage FCertStorage;
        protected internal int FBelongsTo;
        protected internal string FStorageName;
        protected internal TElX509CertificateChain FChain;
        /// <summary>
        /// Only stored and returned by GetCertHandle and SetCertHandle here.
        /// </summary>
        private IntPtr FCertHandle;

        /// <summary>
        /// Delegates to the Owner overload with null.
        /// </summary>
        public TElX509Certificate() : this(null)
        {
        }

        /// <summary>
        /// Creates every sub-object the other methods use without null checks, and starts FPData as
        /// the empty buffer so FAllSize 0 and FPData agree.
        /// </summary>
        public TElX509Certificate(SBUtils.TSBComponentBase Owner) : base()
        {
            FtbsCertificate = new TElTBSCertificate();
            FIssuerRDN = new SBRDN.TElRelativeDistinguishedName();
            FSubjectRDN = new SBRDN.TElRelativeDistinguishedName();
            FCertificateExtensions = new SBX509Ext.TElCertificateExtensions();
            FPSSParams = new TElRSAPSSSignParameters();
            FOAEPParams = new TElRSAOAEPEncryptionParameters();
            FECParams = new TElECParameters();
            FPData = SBUtils.__Global.EmptyBuffer;
        }

        /// <summary>
        /// A null buffer becomes Count 0, which LoadFromBuffer rejects by raising the
        /// invalid-certificate exception.
        /// </summary>
        public void LoadFromBuffer(byte[] Buffer)
        {
            LoadFromBuffer(Buffer, 0, (Buffer != null) ? Buffer.Length : 0);
        }

        /// <summary>
        /// Loads a DER certificate; the other formats have their own loaders.
        /// </summary>
        public void LoadFromBuffer(byte[] Buffer, int StartIndex, int Count)
        {
            // The check runs before anything is cleared, so empty or negative input raises while
            // the previous certificate is still intact.
            if (Count <= 0)
                RaiseInvalidCertificateException();
            // Existing data and extensions are cleared first so values from an earlier certificate
            // cannot survive into the new one.
            ClearData();
            FCertificateExtensions.ClearExtensions();
            // Only the requested slice is copied, so the caller may reuse its buffer, and later
            // parsing always starts at offset 0 of FPData.
            FPData = SBUtils.__Global.CloneBuffer(Buffer, StartIndex, Count);
            FAllSize = Count;
            // Parsing happens after FPData and FAllSize already hold the new bytes, so a parse
            // exception leaves them in place.
            ReadCertificate();
        }

        /// <summary>
        /// Returns Decode's result code unchanged; the certificate is loaded only when that code is
        /// 0, so a failed decode leaves the current certificate untouched.
        /// </summary>
        public int LoadFromBufferPEM(byte[] Buffer, string PassPhrase)
        {
            byte[] Data = null;
            int Size = 0;
            string Header = "";
            // The first Decode runs with Data null and Size 0.
            int Result = SBPEM.__Global.Decode(Buffer, ref Data, PassPhrase, ref Size, ref Header);
            // On result 7427 Data is sized to the Size the first call left behind and Decode runs
            // a second time into that buffer.
            if (Result == 7427)
            {
                SBUtils.__Global.SetLength(ref Data, Size);
                Result = SBPEM.__Global.Decode(Buffer, ref Data, PassPhrase, ref Size, ref Header);
            }
            // Size rather than Data.Length bounds the load, so only the decoded bytes are parsed.
            if (Result == 0)
                LoadFromBuffer(Data, 0, Size);
            return Result;
        }

        /// <summary>
        /// Loads the certificate that has a private key, or else the first one, from a PFX.
        /// </summary>
        public int LoadFromBufferPFX(byte[] Buffer, string Password)
        {
            // The message is freed in the finally block, which also runs on each early return
            // below.
            SBPKCS12.TElPKCS12Message Message = new SBPKCS12.TElPKCS12Message();
            try
            {
                Message.Password = Password;
                // A nonzero load result from the message is passed straight back to the caller.
                int Result = Message.LoadFromBuffer(Buffer);
                if (Result != 0)
                    return Result;
                // With no certificates the method returns 7954 and this object keeps its current
                // content.
                if (Message.Certificates.Count == 0)
                    return 7954;
                // Starts from the first certificate and switches to the first one, in list order,
                // whose PrivateKeyExists is true.
                TElX509Certificate Cert = Message.Certificates[0];
                for (int i = 0; i < Message.Certificates.Count; i++)
                    if (Message.Certificates[i].PrivateKeyExists)
                    {
                        Cert = Message.Certificates[i];
                        break;
                    }
                // Copies the chosen certificate's bytes into this object and, when it has one, a
                // copy of its private key.
                Cert.Clone(this, true);
                return 0;
            }
            finally
            {
                object MessageObject = Message;
                SBUtils.__Global.FreeAndNil(ref MessageObject);
            }
        }

        /// <summary>
        /// Unlike LoadFromBuffer, a null buffer here becomes Count 0 and the call returns silently.
        /// </summary>
        public void LoadKeyFromBuffer(byte[] Buffer)
        {
            LoadKeyFromBuffer(Buffer, 0, (Buffer != null) ? Buffer.Length : 0);
        }

        /// <summary>
        /// The key goes into the key material of the loaded certificate. Without a certificate each
        /// kind of key material is tried in turn. An empty buffer loads nothing: a certificate
        /// generated for a request's public key saves no private key.
        /// </summary>
        public void LoadKeyFromBuffer(byte[] Buffer, int StartIndex, int Count)
        {
            // Zero or negative Count returns with no change and no error.
            if (Count <= 0)
                return;
            // After a certificate load SetupKeyMaterial has already built material of the
            // certificate's key type, so the secret is loaded into that object and the type is not
            // guessed.
            if (FKeyMaterial != null)
            {
                FKeyMaterial.LoadSecret(Buffer, StartIndex, Count);
                return;
            }
            // Without existing material, RSA, DSA, EC and DH are tried in that order, stopping at
            // the first whose LoadSecret leaves SecretKey true. For an EC key, the RSA and DSA
            // attempts are discarded, the EC attempt at i = 2 is kept, and DH is never tried.
            for (int i = 0; (i < 4) && (FKeyMaterial == null); i++)
            {
                SBPublicKeyCrypto.TElPublicKeyMaterial KeyMaterial;
                if (i == 0)
                    KeyMaterial = new SBPublicKeyCrypto.TElRSAKeyMaterial(FCryptoProvider);
                else if (i == 1)
                    KeyMaterial = new SBPublicKeyCrypto.TElDSAKeyMaterial(FCryptoProvider);
                else if (i == 2)
                    KeyMaterial = new SBPublicKeyCrypto.TElECKeyMaterial(FCryptoProvider);
                else
                    KeyMaterial = new SBPublicKeyCrypto.TElDHKeyMaterial(FCryptoProvider);
                // Exceptions from a wrong key type are swallowed so the next type still gets its
                // try.
                try
                {
                    KeyMaterial.LoadSecret(Buffer, StartIndex, Count);
                    if (KeyMaterial.SecretKey)
                        FKeyMaterial = KeyMaterial;
                }
                catch
                {
                }
                // Each rejected instance is freed before the next one is created.
                if (FKeyMaterial == null)
                {
                    object KeyObject = KeyMaterial;
                    SBUtils.__Global.FreeAndNil(ref KeyObject);
                }
            }
            // Reached only when all four types failed to yield a secret key.
            if (FKeyMaterial == null)
                throw new EElX509Error("No private key found");
        }

        /// <summary>
        /// Same two-pass decoding as LoadFromBufferPEM, but the decoded bytes go to
        /// LoadKeyFromBuffer.
        /// </summary>
        public int LoadKeyFromBufferPEM(byte[] Buffer, string PassPhrase)
        {
            byte[] Data = null;
            int Size = 0;
            string Header = "";
            int Result = SBPEM.__Global.Decode(Buffer, ref Data, PassPhrase, ref Size, ref Header);
            if (Result == 7427)
            {
                SBUtils.__Global.SetLength(ref Data, Size);
                Result = SBPEM.__Global.Decode(Buffer, ref Data, PassPhrase, ref Size, ref Header);
            }
            // The key is loaded only when decoding returned 0; the result code is returned either
            // way.
            if (Result == 0)
                LoadKeyFromBuffer(Data, 0, Size);
            return Result;
        }

        /// <summary>
        /// Loads the certificate into Dest; the private key goes along as a copy.
        /// </summary>
        public void Clone(TElX509Certificate Dest, bool CopyPrivateKey)
        {
            // Dest parses this object's bytes and gets public-only material from its own
            // SetupKeyMaterial. On an object never loaded FAllSize is 0, so this call raises.
            Dest.LoadFromBuffer(FPData, 0, FAllSize);
            // Dest's public-only material is freed and replaced by a clone of ours; without
            // CopyPrivateKey Dest keeps only the public material from parsing.
            if (CopyPrivateKey && PrivateKeyExists)
            {
                object KeyObject = Dest.FKeyMaterial;
                SBUtils.__Global.FreeAndNil(ref KeyObject);
                Dest.FKeyMaterial = FKeyMaterial.Clone() as SBPublicKeyCrypto.TElPublicKeyMaterial;
            }
        }

        /// <summary>
        /// Builds the public key material from the subject public key info just read.
        /// </summary>
        protected void SetupKeyMaterial()
        {
            // Any previous material, including a loaded private key, is freed here, so each
            // certificate load drops an earlier key.
            if (FKeyMaterial != null)
            {
                object KeyObject = FKeyMaterial;
                SBUtils.__Global.FreeAndNil(ref KeyObject);
                FKeyMaterial = null;
            }
            // The identifier's runtime type picks the material class: RSA, RSA-PSS and RSA-OAEP
            // identifiers all get RSA material. An identifier of any other type leaves
            // FKeyMaterial null, which makes LoadKeyFromBuffer fall back to its trial loop.
            SBAlgorithmIdentifier.TElAlgorithmIdentifier Algorithm = FtbsCertificate.FSubjectPublicKeyInfo.FAlgorithm;
            if ((Algorithm is SBAlgorithmIdentifier.TElRSAAlgorithmIdentifier) || (Algorithm is SBAlgorithmIdentifier.TElRSAPSSAlgorithmIdentifier) || (Algorithm is SBAlgorithmIdentifier.TElRSAOAEPAlgorithmIdentifier))
            {
                FKeyMaterial = new SBPublicKeyCrypto.TElRSAKeyMaterial(FCryptoProvider);
                (FKeyMaterial as SBPublicKeyCrypto.TElRSAKeyMaterial).RawPublicKey = true;
            }
            else if (Algorithm is SBAlgorithmIdentifier.TElDSAAlgorithmIdentifier)
                FKeyMaterial = new SBPublicKeyCrypto.TElDSAKeyMaterial(FCryptoProvider);
            else if (Algorithm is SBAlgorithmIdentifier.TElECAlgorithmIdentifier)
                FKeyMaterial = new SBPublicKeyCrypto.TElECKeyMaterial(FCryptoProvider);
            else if (Algorithm is SBAlgorithmIdentifier.TElDHAlgorithmIdentifier)
                FKeyMaterial = new SBPublicKeyCrypto.TElDHKeyMaterial(FCryptoProvider);
            if (FKeyMaterial != null)
            {
                // Parameters from the identifier are loaded before the public bytes, the same
                // order GenerateKeyMaterial uses for RSA and EC.
                FKeyMaterial.LoadParameters(Algorithm);
                FKeyMaterial.LoadPublic(FPublicKeyBlob, 0, (FPublicKeyBlob != null) ? FPublicKeyBlob.Length : 0);
            }
        }

        /// <summary>
        /// The CA becomes the issuer; its key identifier is the one its SubjectKeyIdentifier
        /// carries, else the SHA-1 of its public key, as for our own identifier.
        /// </summary>
        protected void AdjustCACertificateProperties()
        {
            // FCACert must already be loaded; its subject name becomes this certificate's issuer
            // name.
            FIssuerRDN.Assign(FCACert.SubjectRDN);
            // Included bit value 2 guards every read of SubjectKeyIdentifier in this file; the
            // CA's identifier is copied rather than shared.
            if ((FCACert.Extensions.Included & 2) == 2)
                FCAKeyIdentifier = SBUtils.__Global.CloneBuffer(FCACert.Extensions.SubjectKeyIdentifier.KeyIdentifier);
            else
            {
                byte[] PubKeyBuf = null;
                int PubKeyLen = 0;
                // The first SavePublic runs with a null buffer; the length it leaves in PubKeyLen
                // sizes the buffer for the second call, and the final SetLength trims to what the
                // second call wrote.
                FCACert.KeyMaterial.SavePublic(ref PubKeyBuf, 0, ref PubKeyLen);
                SBUtils.__Global.SetLength(ref PubKeyBuf, PubKeyLen);
                FCACert.KeyMaterial.SavePublic(ref PubKeyBuf, 0, ref PubKeyLen);
                SBUtils.__Global.SetLength(ref PubKeyBuf, PubKeyLen);
                // SHA-1 yields a 160-bit digest, so the CA key identifier is 20 bytes.
                FCAKeyIdentifier = SBUtils.__Global.DigestToBinary160(SBSHA.__Global.HashSHA1(PubKeyBuf));
            }
        }

        protected IntPtr GetCertHandle()
        {
            return FCertHandle;
        }

        protected void SetCertHandle(IntPtr Value)
        {
            FCertHandle = Value;
        }


        protected bool GetCertificateSelfSigned()
        {
            // Equal issuer and subject names make the certificate self-signed. Only when both
            // SubjectKeyIdentifier (bit 2) and AuthorityKeyIdentifier (bit 1) are included must
            // their identifiers also match; if either is absent the name match decides alone.
            bool Result = SBMessages.__Global.CompareRDN(FIssuerRDN, FSubjectRDN);

            if (Result)
                if ((FCertificateExtensions.Included & 2) == 2)
                    if ((FCertificateExtensions.Included & 1) == 1)
                        Result = SBUtils.__Global.CompareContent(FCertificateExtensions.SubjectKeyIdentifier.KeyIdentifier, FCertificateExtensions.AuthorityKeyIdentifier.KeyIdentifier);

            return Result;
        }

        protected void ReadCertificate()
        {
            // The license check runs before any parsing state is touched.
            SBUtils.__Global.CheckLicenseKey();
            // Offset, size and the BelongsTo property are reset so values from a previous
            // certificate do not remain.
            FCertificateOffset = 0;
            FCertificateSize = 0;
            BelongsTo = 0;
            ReadCertificateFromASN();
        }

        protected void ReadCertificateFromASN()
        {
            // The parsed tag tree is freed in the finally block whether parsing succeeds or
            // throws.
            SBASN1Tree.TElASN1ConstrainedTag Tag = new SBASN1Tree.TElASN1ConstrainedTag();
            try
            {
                // Parses exactly FAllSize bytes of FPData; malformed encoding raises.
                if (!Tag.LoadFromBuffer(FPData, 0, FAllSize))
                    throw new SBX509Ext.EElCertificateError("Invalid certificate data");
                // The outermost element must exist and be a SEQUENCE.
                if ((Tag.Count < 1) || (!Tag.GetField(0).CheckType(SBASN1.__Global.SB_ASN1_SEQUENCE, true)))
                    throw new SBX509Ext.EElCertificateError("Invalid certificate data");
                // The certificate SEQUENCE must hold exactly three children: the to-be-signed
                // SEQUENCE, the signature algorithm SEQUENCE and the signature BIT STRING. A
                // fourth element or a wrong tag raises.
                if (((Tag.GetField(0) as SBASN1Tree.TElASN1ConstrainedTag).Count != 3) ||
                    (!(Tag.GetField(0) as SBASN1Tree.TElASN1ConstrainedTag).GetField(0).CheckType(SBASN1.__Global.SB_ASN1_SEQUENCE, true)) ||
                    (!(Tag.GetField(0) as SBASN1Tree.TElASN1ConstrainedTag).GetField(1).CheckType(SBASN1.__Global.SB_ASN1_SEQUENCE, true)) ||
                    (!(Tag.GetField(0) as SBASN1Tree.TElASN1ConstrainedTag).GetField(2).CheckType(SBASN1.__Global.SB_ASN1_BITSTRING, false)))
                    throw new SBX509Ext.EElCertificateError("Invalid certificate data");
                // The to-be-signed part is read before SetupKeyMaterial, which needs the subject
                // public key info it fills.
                ReadTBSCertificate(((Tag.GetField(0) as SBASN1Tree.TElASN1ConstrainedTag).GetField(0) as SBASN1Tree.TElASN1ConstrainedTag));
                ReadSignatureAlgorithm(((Tag.GetField(0) as SBASN1Tree.TElASN1ConstrainedTag).GetField(1) as SBASN1Tree.TElASN1ConstrainedTag));
                // The first content byte of a BIT STRING counts unused bits, so it is skipped: 257
                // content bytes give a 256-byte signature. Empty content leaves FSignatureValue
                // unassigned here.
                byte[] Content = ((Tag.GetField(0) as SBASN1Tree.TElASN1ConstrainedTag).GetField(2) as SBASN1Tree.TElASN1SimpleTag).Content;
                if (((Content != null) ? Content.Length : 0) > 0)
                    FSignatureValue = SBUtils.__Global.CloneBuffer(Content, 1, ((Content != null) ? Content.Length : 0) - 1);
                SetupKeyMaterial();
            }
            finally
            {
                object TagObject = Tag;
                SBUtils.__Global.FreeAndNil(ref TagObject);
                // Tag takes back the value FreeAndNil left in the object reference.
                Tag = TagObject as SBASN1Tree.TElASN1ConstrainedTag;
            }

        }

        /// <summary>
        /// Decodes Content by its string tag (BMPString as big-endian UTF-16, UTF8String as UTF-8,
        /// all others byte per character) and stores it in the TName field matching OID. An OID
        /// matching none of the seven known ones is ignored, and a repeated OID overwrites the
        /// earlier value.
        /// </summary>
        protected void AddFieldByOID(ref TName Name, byte[] OID, byte Tag, byte[] Content)
        {
            string Field = SBUtils.__Global.StringOfBytes(Content);
            if (Tag == SBASN1.__Global.SB_ASN1_BMPSTRING)
            {
                // BMPString holds two bytes per character, high byte first, so bytes 00 41 decode
                // to "A".
                Field = Encoding.BigEndianUnicode.GetString(Content, 0, (Content != null) ? Content.Length : 0);
            }
            else
                if (Tag == SBASN1.__Global.SB_ASN1_UTF8STRING)
            {
                Field = Encoding.UTF8.GetString(Content, 0, (Content != null) ? Content.Length : 0);
            }
            else
                Field = SBUtils.__Global.StringOfBytes(Content);

            // Comparison is by exact OID bytes, and only the first matching branch assigns.
            if (SBUtils.__Global.CompareContent(OID, SBUtils.__Global.SB_CERT_OID_COMMON_NAME))
                Name.CommonName = Field;
            else
                if (SBUtils.__Global.CompareContent(OID, SBUtils.__Global.SB_CERT_OID_COUNTRY))
                Name.Country = Field;
            else
                    if (SBUtils.__Global.CompareContent(OID, SBUtils.__Global.SB_CERT_OID_LOCALITY))
                Name.Locality = Field;
            else
                        if (SBUtils.__Global.CompareContent(OID, SBUtils.__Global.SB_CERT_OID_STATE_OR_PROVINCE))
                Name.StateOrProvince = Field;
            else
                            if (SBUtils.__Global.CompareContent(OID, SBUtils.__Global.SB_CERT_OID_ORGANIZATION))
                Name.Organization = Field;
            else
                                if (SBUtils.__Global.CompareContent(OID, SBUtils.__Global.SB_CERT_OID_ORGANIZATION_UNIT))
                Name.OrganizationUnit = Field;
            else
                                    if (SBUtils.__Global.CompareContent(OID, SBUtils.__Global.SB_CERT_OID_EMAIL))
                Name.EMailAddress = Field;
        }

        /// <summary>
        /// Gives SB_ALGORITHM_UNKNOWN when no signature algorithm identifier has been read.
        /// </summary>
        protected int GetSignatureAlgorithm()
        {
            if (FSignatureAlgorithmIdentifier != null)
                return FSignatureAlgorithmIdentifier.Algorithm;
            else
                return SBConstants.__Global.SB_ALGORITHM_UNKNOWN;
        }

        protected DateTime GetValidFrom()
        {
            TValidity Validity = FtbsCertificate.Validity;
            return Validity.NotBefore;
        }

        protected DateTime GetValidTo()
        {
            TValidity Validity = FtbsCertificate.Validity;
            return Validity.NotAfter;
        }

        protected void SetValidFrom(DateTime Value)
        {
            // The Validity value is read, changed and assigned back whole, so the other bound
            // keeps its value.
            TValidity Validity = FtbsCertificate.Validity;
            Validity.NotBefore = Value;
            FtbsCertificate.Validity = Validity;
        }

        protected void SetValidTo(DateTime Value)
        {
            TValidity Validity = FtbsCertificate.Validity;
            Validity.NotAfter = Value;
            FtbsCertificate.Validity = Validity;
        }

        protected int GetPublicKeyAlgorithm() => FtbsCertificate.FSubjectPublicKeyInfo.PublicKeyAlgorithm;

        /// <summary>
        /// Splits one algorithm code into a public key code and a signature code. Traced: 0 gives
        /// key 0, signature 3; 2 gives key 0, signature 2; 4 or 5 give key 4, signature 5; 21 gives
        /// key 21, signature 15; 16 gives key 21, signature 16. Codes 6 and 12 give a key code with
        /// an unknown signature, and any unlisted code gives unknown for both.
        /// </summary>
        protected internal void GetKeyAndSignatureAlgorithm(int Algorithm, ref int PublicKeyAlgorithm, ref int SignatureAlgorithm)
        {
            if (Algorithm == 0)
            {
                PublicKeyAlgorithm = 0;
                SignatureAlgorithm = 3;
            }
            else
                if ((Algorithm == 1) || (Algorithm == 2) || (Algorithm == 3) || (Algorithm == 7) || (Algorithm == 8) || (Algorithm == 9) || (Algorithm == 10) || (Algorithm == 13))
            {
                PublicKeyAlgorithm = 0;
                SignatureAlgorithm = Algorithm;
            }
            else
                    if (Algorithm == 11)
            {
                PublicKeyAlgorithm = 11;
                SignatureAlgorithm = 11;
            }
            else
                        if (Algorithm == 12)
            {
                PublicKeyAlgorithm = 12;
                SignatureAlgorithm = SBConstants.__Global.SB_ALGORITHM_UNKNOWN;
            }
            else
                            if ((Algorithm == 4) || (Algorithm == 5))
            {
                PublicKeyAlgorithm = 4;
                SignatureAlgorithm = 5;
            }
            else
                                if (Algorithm == 6)
            {
                PublicKeyAlgorithm = 6;
                SignatureAlgorithm = SBConstants.__Global.SB_ALGORITHM_UNKNOWN;
            }
            else
                                        if (Algorithm == 21)
            {
                PublicKeyAlgorithm = 21;
                SignatureAlgorithm = 15;
            }
            else
                                            if ((Algorithm == 15) || (Algorithm == 16) || (Algorithm == 17) || (Algorithm == 18) || (Algorithm == 19) || (Algorithm == 20) || (Algorithm == 22))
            {
                PublicKeyAlgorithm = 21;
                SignatureAlgorithm = Algorithm;
            }
            else
            {
                PublicKeyAlgorithm = SBConstants.__Global.SB_ALGORITHM_UNKNOWN;
                SignatureAlgorithm = SBConstants.__Global.SB_ALGORITHM_UNKNOWN;
            }
        }

        protected internal void SetupAlgorithmIdentifiers(int KeyAlgorithm, int SigAlgorithm)
        {
            // Both identifiers are created fresh from the codes; key identifiers of OAEP, PSS or
            // EC type receive this object's own parameters.
            FGenPublicKeyAlgorithm = SBAlgorithmIdentifier.TElAlgorithmIdentifier.CreateByAlgorithm(KeyAlgorithm);
            FGenSignatureAlgorithm = SBAlgorithmIdentifier.TElAlgorithmIdentifier.CreateByAlgorithm(SigAlgorithm);
            if (FGenPublicKeyAlgorithm is SBAlgorithmIdentifier.TElRSAOAEPAlgorithmIdentifier)
                FOAEPParams.CopyTo(FGenPublicKeyAlgorithm);
            else
                if (FGenPublicKeyAlgorithm is SBAlgorithmIdentifier.TElRSAPSSAlgorithmIdentifier)
                FPSSParams.CopyTo(FGenPublicKeyAlgorithm);
            else
                    if (FGenPublicKeyAlgorithm is SBAlgorithmIdentifier.TElECAlgorithmIdentifier)
                FECParams.CopyTo(FGenPublicKeyAlgorithm);
            // When a CA will sign, the signature identifier takes the CA's PSS parameters or, for
            // code 22 only, the CA's EC hash; otherwise this object's own PSS parameters or EC
            // hash are used.
            if ((FCAAvailable) && (FCACert != null))
            {
                if (FGenSignatureAlgorithm is SBAlgorithmIdentifier.TElRSAPSSAlgorithmIdentifier)
                    FCACert.PSSParams.CopyTo(FGenSignatureAlgorithm);
                else
                    if ((FGenSignatureAlgorithm is SBAlgorithmIdentifier.TElECDSAAlgorithmIdentifier) && ((FGenSignatureAlgorithm.Algorithm == 22)))
                    (FGenSignatureAlgorithm as SBAlgorithmIdentifier.TElECDSAAlgorithmIdentifier).HashAlgorithm = FCACert.ECParams.HashAlgorithm;
            }
            else
            {
                if (FGenSignatureAlgorithm is SBAlgorithmIdentifier.TElRSAPSSAlgorithmIdentifier)
                    FPSSParams.CopyTo(FGenSignatureAlgorithm);
                else
                    if ((FGenSignatureAlgorithm is SBAlgorithmIdentifier.TElECDSAAlgorithmIdentifier) && ((FGenSignatureAlgorithm.Algorithm == 22)))
                    (FGenSignatureAlgorithm as SBAlgorithmIdentifier.TElECDSAAlgorithmIdentifier).HashAlgorithm = FECParams.HashAlgorithm;
            }
        }

        /// <summary>
        /// Requires SetupAlgorithmIdentifiers to have run first; without a key identifier it
        /// raises. Any previously generated key is freed, so repeated calls replace it.
        /// </summary>
        protected internal void GenerateKeyMaterial(int Bits)
        {
            if (FGenPublicKeyAlgorithm == null)
                throw new EElX509Error("Internal Error. Please contact MivaZo support for details.");
            if (FGenKeyMaterial != null)
            {
                object KeyObject = FGenKeyMaterial;
                SBUtils.__Global.FreeAndNil(ref KeyObject);
                FGenKeyMaterial = KeyObject as SBPublicKeyCrypto.TElPublicKeyMaterial;
            }
            if ((FGenPublicKeyAlgorithm is SBAlgorithmIdentifier.TElRSAAlgorithmIdentifier) || (FGenPublicKeyAlgorithm is SBAlgorithmIdentifier.TElRSAPSSAlgorithmIdentifier) || (FGenPublicKeyAlgorithm is SBAlgorithmIdentifier.TElRSAOAEPAlgorithmIdentifier))
            {
                FGenKeyMaterial = new SBPublicKeyCrypto.TElRSAKeyMaterial(FCryptoProvider);
                // RSA loads the identifier's parameters before generating with Bits; DSA and DH
                // below generate with Bits and load no parameters. A key identifier of any other
                // type leaves FGenKeyMaterial null, which FinishGeneration rejects.
                FGenKeyMaterial.LoadParameters(FGenPublicKeyAlgorithm);
                FGenKeyMaterial.Generate(Bits);
            }
            else
                if (FGenPublicKeyAlgorithm is SBAlgorithmIdentifier.TElDSAAlgorithmIdentifier)
            {
                FGenKeyMaterial = new SBPublicKeyCrypto.TElDSAKeyMaterial(FCryptoProvider);
                FGenKeyMaterial.Generate(Bits);
            }
            else
                    if (FGenPublicKeyAlgorithm is SBAlgorithmIdentifier.TElDHAlgorithmIdentifier)
            {
                FGenKeyMaterial = new SBPublicKeyCrypto.TElDHKeyMaterial(FCryptoProvider);
                FGenKeyMaterial.Generate(Bits);
            }
            else
                        if (FGenPublicKeyAlgorithm is SBAlgorithmIdentifier.TElECAlgorithmIdentifier)
            {
                // Bits picks a curve only when none is set: 192 or less gives secp192r1, 256 gives
                // secp256r1, 300 gives secp384r1, and anything above 384 gives secp521r1. With a
                // curve already set, Bits plays no part.
                if (((FECParams.Curve != null) ? FECParams.Curve.Length : 0) == 0)
                {
                    if (Bits <= 192)
                        FECParams.Curve = (byte[])SBConstants.__Global.SB_OID_EC_SECP192R1;
                    else
                        if (Bits <= 224)
                        FECParams.Curve = (byte[])SBConstants.__Global.SB_OID_EC_SECP224R1;
                    else
                            if (Bits <= 256)
                        FECParams.Curve = (byte[])SBConstants.__Global.SB_OID_EC_SECP256R1;
                    else
                                if (Bits <= 384)
                        FECParams.Curve = (byte[])SBConstants.__Global.SB_OID_EC_SECP384R1;
                    else
                        FECParams.Curve = (byte[])SBConstants.__Global.SB_OID_EC_SECP521R1;
                    // SetupAlgorithmIdentifiers copied FECParams before the curve was chosen here.
                    (FGenPublicKeyAlgorithm as SBAlgorithmIdentifier.TElECAlgorithmIdentifier).Curve = FECParams.Curve;
                }
                FGenKeyMaterial = new SBPublicKeyCrypto.TElECKeyMaterial(FCryptoProvider);
                FGenKeyMaterial.LoadParameters(FGenPublicKeyAlgorithm);
                // Generate receives 0 whatever Bits was.
                FGenKeyMaterial.Generate(0);
            }

        }

        /// <summary>
        /// Finishes generation: takes over the generated key, picks the signing key, fills key
        /// identifiers, serialises the certificate and key, then reloads both so this object holds
        /// the parsed result.
        /// </summary>
        protected internal void FinishGeneration()
        {
            int cur_prvsize, cur_pubsize;
            byte[] cur_prvbuf = null, cur_pubbuf = null, PubKeyBuf = null;

            try
            {
                // GenerateKeyMaterial must have produced a key, or this raises.
                if (FGenKeyMaterial == null)
                    throw new EElX509Error("Internal Error. Please contact MivaZo support for details.");
                int pubkeylen;
                // The old key is freed and the generated one moves in; FGenKeyMaterial is set to
                // null so only FKeyMaterial refers to it.
                if (FKeyMaterial != null)
                {
                    object KeyObject = FKeyMaterial;
                    SBUtils.__Global.FreeAndNil(ref KeyObject);
                    FKeyMaterial = KeyObject as SBPublicKeyCrypto.TElPublicKeyMaterial;
                }
                FKeyMaterial = FGenKeyMaterial;
                FGenKeyMaterial = null;
                // A CA signs with its own key; without a CA the new key signs its own certificate.
                if (FCAAvailable)
                    FSigningKey = FCACert.KeyMaterial;
                else
                    FSigningKey = FKeyMaterial;
                // Parameters of the final keys are written back into both identifiers before
                // anything is serialised.
                FKeyMaterial.SaveParameters(FGenPublicKeyAlgorithm);
                FSigningKey.SaveParameters(FGenSignatureAlgorithm);
                pubkeylen = 0;
                // Same two-call SavePublic sizing as in AdjustCACertificateProperties.
                FKeyMaterial.SavePublic(ref PubKeyBuf, 0, ref pubkeylen);
                SBUtils.__Global.SetLength(ref PubKeyBuf, pubkeylen);
                FKeyMaterial.SavePublic(ref PubKeyBuf, 0, ref pubkeylen);
                // Our key identifier is the SHA-1 of the public key bytes, the same derivation
                // AdjustCACertificateProperties uses for a CA without a SubjectKeyIdentifier.
                SBHashFunction.TElHashFunction Hasher = new SBHashFunction.TElHashFunction(SBConstants.__Global.SB_ALGORITHM_DGST_SHA1, (SBCryptoProv.TElCustomCryptoProvider)null);
                try
                {
                    Hasher.Update(PubKeyBuf, 0, pubkeylen);
                    FOurKeyIdentifier = Hasher.Finish();
                }
                finally
                {
                    object HasherObject = Hasher;
                    SBUtils.__Global.FreeAndNil(ref HasherObject);
                    Hasher = HasherObject as SBHashFunction.TElHashFunction;
                }

                // SubjectKeyIdentifier is filled only when included and empty; an identifier set
                // by the caller is kept.
                if ((2 & FCertificateExtensions.Included) == 2)
                    if (((FCertificateExtensions.SubjectKeyIdentifier.KeyIdentifier != null) ? FCertificateExtensions.SubjectKeyIdentifier.KeyIdentifier.Length : 0) == 0)
                        FCertificateExtensions.SubjectKeyIdentifier.KeyIdentifier = FOurKeyIdentifier;
                // An empty included AuthorityKeyIdentifier gets the CA's identifier when a CA
                // signs, otherwise our own, so a self-signed certificate carries the same value in
                // both extensions.
                if ((1 & FCertificateExtensions.Included) == 1)
                    if (((FCertificateExtensions.AuthorityKeyIdentifier.KeyIdentifier != null) ? FCertificateExtensions.AuthorityKeyIdentifier.KeyIdentifier.Length : 0) == 0)
                        if (FCAAvailable)
                            FCertificateExtensions.AuthorityKeyIdentifier.KeyIdentifier = FCAKeyIdentifier;
                        else
                            FCertificateExtensions.AuthorityKeyIdentifier.KeyIdentifier = FOurKeyIdentifier;
                // Both buffers start at 16384 bytes (4096 * 4); a false result from
                // InternalSaveToBuffer raises, and the sizes passed by reference come back as the
                // bytes written.
                cur_pubsize = 4096 * 4;
                cur_prvsize = 4096 * 4;
                SBUtils.__Global.SetLength(ref cur_pubbuf, cur_pubsize);
                SBUtils.__Global.SetLength(ref cur_prvbuf, cur_prvsize);
                if (!InternalSaveToBuffer(ref cur_pubbuf, ref cur_pubsize))
                    throw new EElX509Error("Internal Error. Please contact MivaZo support for details.");
                SaveKeyToBuffer(ref cur_prvbuf, ref cur_prvsize);
                // The certificate is reloaded first, which replaces FKeyMaterial with public-only
                // material of the right type; the key load that follows puts the secret into it.
                // Reversing the two would lose the private key.
                LoadFromBuffer(cur_pubbuf, 0, cur_pubsize);
                LoadKeyFromBuffer(cur_prvbuf, 0, cur_prvsize);
            }
            finally
            {
                // Runs on success and on every exception above.
                FGenerate = false;
            }

        }

        /// <summary>
        /// Builds the to-be-signed SEQUENCE in X.509 field order: version, serial number, signature
        /// algorithm, issuer, validity, subject and subject public key info, plus extensions as an
        /// eighth field when any included bit is set or other extensions exist.
        /// </summary>
        protected internal byte[] WriteTBSCertificate()
        {
            byte[][] TBSCertificateFields = null;
            bool ExtensionAdd = (FCertificateExtensions.Included != 0) || (FCertificateExtensions.OtherCount > 0);
            if (ExtensionAdd)
                SBUtils.__Global.SetLength(ref TBSCertificateFields, 8);
            else
                SBUtils.__Global.SetLength(ref TBSCertificateFields, 7);
            TBSCertificateFields[0] = WriteVersion();
            TBSCertificateFields[1] = WriteSerialNumber();
            TBSCertificateFields[2] = WriteSignature();
            TBSCertificateFields[3] = WriteIssuer();
            TBSCertificateFields[4] = WriteValidity();
            TBSCertificateFields[5] = WriteSubject();
            TBSCertificateFields[6] = WriteSubjectPublicKeyInfo();
            if (ExtensionAdd)
            {
                // The extension writer is freed in the finally block even if writing throws.
                SBX509Ext.TElExtensionWriter Writer = new SBX509Ext.TElExtensionWriter(FCertificateExtensions, true);
                try
                {
                    TBSCertificateFields[7] = Writer.WriteExtensions();
                }
                finally
                {
                    object WriterObject = Writer;
                    SBUtils.__Global.FreeAndNil(ref WriterObject);
                    Writer = WriterObject as SBX509Ext.TElExtensionWriter;
                }

            }
            return SBASN1.__Global.WriteSequence(TBSCertificateFields);
        }

        /// <summary>
        /// Writes the outer signature algorithm identifier; a null identifier or one that is not a
        /// signature algorithm raises.
        /// </summary>
        protected internal byte[] WriteSignatureAlgorithm()
        {
            if (FGenSignatureAlgorithm == null)
                throw new EElX509Error("Invalid signature algorithm");
            if (!(FGenSignatureAlgorithm.IsSignatureAlgorithm))
                throw new EElX509Error("Invalid signature algorithm");
            // For code 22 the ECDSA hash comes from the CA certificate's TBS signature parameters
            // when a CA signs, else from this object's EC parameters; for code 11 the PSS
            // parameters come from the CA or from this object likewise.
            if (FGenSignatureAlgorithm.Algorithm == 22)
            {
                if ((FCAAvailable) && (FCACert != null))
                    (FGenSignatureAlgorithm as SBAlgorithmIdentifier.TElECDSAAlgorithmIdentifier).HashAlgorithm = (FCACert.FtbsCertificate.FSignature as TElECParameters).HashAlgorithm;
                else
                    (FGenSignatureAlgorithm as SBAlgorithmIdentifier.TElECDSAAlgorithmIdentifier).HashAlgorithm = FECParams.HashAlgorithm;
            }
            else
            {
                if (FGenSignatureAlgorithm.Algorithm == 11)
                    if ((FCAAvailable) && (FCACert != null))
                        FCACert.PSSParams.CopyTo(FGenSignatureAlgorithm);
                    else
                        FPSSParams.CopyTo(FGenSignatureAlgorithm);
            }
            int Size = 0;
            byte[] SAlg = null;
            // Same two-call sizing: the first SaveToBuffer sets Size, and the second fills the
            // buffer sized from it.
            FGenSignatureAlgorithm.SaveToBuffer(ref SAlg, ref Size);
            SBUtils.__Global.SetLength(ref SAlg, Size);
            FGenSignatureAlgorithm.SaveToBuffer(ref SAlg, ref Size);
            SBUtils.__Global.SetLength(ref SAlg, Size);
            return SAlg;
        }

        /// <summary>
        /// Signs the DER to-be-signed bytes with FSigningKey, picking the crypto class by the
        /// signature identifier's type, and wraps the signature in a BIT STRING. An OAEP identifier
        /// yields an ASN.1 NULL instead, and an identifier of any other type returns the empty
        /// buffer.
        /// </summary>
        protected internal byte[] WriteSignatureValue(byte[] TBSCertificate)
        {
            byte[] Result = SBUtils.__Global.EmptyBuffer;
            byte[] SignBuf = null;
            int siglen;
            byte[] temp_buf = null;

            if (FGenSignatureAlgorithm is SBAlgorithmIdentifier.TElRSAAlgorithmIdentifier)
            {
                // InputIsHash false below makes the crypto object hash the TBS bytes itself;
                // UseAlgorithmPrefix is set only for the RSA and RSA-PSS cases.
                SBPublicKeyCrypto.TElRSAPublicKeyCrypto Crypto = new SBPublicKeyCrypto.TElRSAPublicKeyCrypto(FGenSignatureAlgorithm.Algorithm, (SBCryptoProv.TElCustomCryptoProvider)null);
                try
                {
                    Crypto.KeyMaterial = FSigningKey;
                    Crypto.UseAlgorithmPrefix = true;
                    Crypto.InputIsHash = false;
                    siglen = 0;
                    // Two-call sizing: the first SignDetached sets siglen, the buffer is sized to
                    // it, and the second call writes the signature.
                    Crypto.SignDetached(TBSCertificate, 0, (TBSCertificate != null) ? TBSCertificate.Length : 0, ref SignBuf, 0, ref siglen);
                    SBUtils.__Global.SetLength(ref SignBuf, siglen);
                    Crypto.SignDetached(TBSCertificate, 0, (TBSCertificate != null) ? TBSCertificate.Length : 0, ref SignBuf, 0, ref siglen);
                    SBUtils.__Global.SetLength(ref SignBuf, siglen);
                }
                finally
                {
                    object CryptoObject = Crypto;
                    SBUtils.__Global.FreeAndNil(ref CryptoObject);
                    Crypto = CryptoObject as SBPublicKeyCrypto.TElRSAPublicKeyCrypto;
                }
                Result = SBASN1.__Global.WriteBitString(SignBuf);
            }
            else
                if (FGenSignatureAlgorithm is SBAlgorithmIdentifier.TElRSAPSSAlgorithmIdentifier)
            {
                SBPublicKeyCrypto.TElRSAPublicKeyCrypto Crypto = new SBPublicKeyCrypto.TElRSAPublicKeyCrypto(FGenSignatureAlgorithm.Algorithm, (SBCryptoProv.TElCustomCryptoProvider)null);
                try
                {
                    Crypto.KeyMaterial = FSigningKey;
                    Crypto.InputIsHash = false;
                    Crypto.UseAlgorithmPrefix = true;
                    siglen = 0;
                    Crypto.SignDetached(TBSCertificate, 0, (TBSCertificate != null) ? TBSCertificate.Length : 0, ref temp_buf, 0, ref siglen);
                    SBUtils.__Global.SetLength(ref temp_buf, siglen);
                    Crypto.SignDetached(TBSCertificate, 0, (TBSCertificate != null) ? TBSCertificate.Length : 0, ref temp_buf, 0, ref siglen);
                    SBUtils.__Global.SetLength(ref temp_buf, siglen);
                }
                finally
                {
                    object CryptoObject = Crypto;
                    SBUtils.__Global.FreeAndNil(ref CryptoObject);
                    Crypto = CryptoObject as SBPublicKeyCrypto.TElRSAPublicKeyCrypto;
                }
                Result = SBASN1.__Global.WriteBitString(temp_buf);
            }
            else
                    if (FGenSignatureAlgorithm is SBAlgorithmIdentifier.TElRSAOAEPAlgorithmIdentifier)
            {
                // Returns at once; no signing happens for an OAEP identifier.
                Result = SBASN1.__Global.WriteNULL();
                return Result;
            }
            else
                        if (FGenSignatureAlgorithm is SBAlgorithmIdentifier.TElDSAAlgorithmIdentifier)
            {
                // DSA follows the same two-call signing as RSA, with no algorithm prefix setting.
                SBPublicKeyCrypto.TElDSAPublicKeyCrypto Crypto = new SBPublicKeyCrypto.TElDSAPublicKeyCrypto(FGenSignatureAlgorithm.Algorithm, (SBCryptoProv.TElCustomCryptoProvider)null);
                try
                {
                    Crypto.KeyMaterial = FSigningKey;
                    Crypto.InputIsHash = false;
                    siglen = 0;
                    Crypto.SignDetached(TBSCertificate, 0, (TBSCertificate != null) ? TBSCertificate.Length : 0, ref temp_buf, 0, ref siglen);
                    SBUtils.__Global.SetLength(ref temp_buf, siglen);
                    Crypto.SignDetached(TBSCertificate, 0, (TBSCertificate != null) ? TBSCertificate.Length : 0, ref temp_buf, 0, ref siglen);
                    SBUtils.__Global.SetLength(ref temp_buf, siglen);
                }
                finally
                {
                    object CryptoObject = Crypto;
                    SBUtils.__Global.FreeAndNil(ref CryptoObject);
                    Crypto = CryptoObject as SBPublicKeyCrypto.TElDSAPublicKeyCrypto;
                }
                Result = SBASN1.__Global.WriteBitString(temp_buf);
            }
            else
                            if (FGenSignatureAlgorithm is SBAlgorithmIdentifier.TElECDSAAlgorithmIdentifier)
            {
                SBPublicKeyCrypto.TElECDSAPublicKeyCrypto Crypto = new SBPublicKeyCrypto.TElECDSAPublicKeyCrypto(FGenSignatureAlgorithm.Algorithm, (SBCryptoProv.TElCustomCryptoProvider)null);
                try
                {
                    // The ECDSA hash comes from the identifier, which SetupAlgorithmIdentifiers or
                    // WriteSignatureAlgorithm set for code 22.
                    Crypto.HashAlgorithm = (FGenSignatureAlgorithm as SBAlgorithmIdentifier.TElECDSAAlgorithmIdentifier).HashAlgorithm;
                    Crypto.KeyMaterial = FSigningKey;
                    Crypto.InputIsHash = false;
                    siglen = 0;
                    Crypto.SignDetached(TBSCertificate, 0, (TBSCertificate != null) ? TBSCertificate.Length : 0, ref temp_buf, 0, ref siglen);
                    SBUtils.__Global.SetLength(ref temp_buf, siglen);
                    Crypto.SignDetached(TBSCertificate, 0, (TBSCertificate != null) ? TBSCertificate.Length : 0, ref temp_buf, 0, ref siglen);
                    SBUtils.__Global.SetLength(ref temp_buf, siglen);
                }
                finally
                {
                    object CryptoObject = Crypto;
                    SBUtils.__Global.FreeAndNil(ref CryptoObject);
                    Crypto = CryptoObject as SBPublicKeyCrypto.TElECDSAPublicKeyCrypto;
                }
                Result = SBASN1.__Global.WriteBitString(temp_buf);
            }


            return Result;
        }

        /// <summary>
        /// FVersion counts from 1 but is encoded minus one: FVersion 3 writes INTEGER 2 in the
        /// explicit tag. Any extension raises it to at least 3, and the result is then clamped to 1
        /// through 4, so 0 without extensions writes INTEGER 0.
        /// </summary>
        protected internal byte[] WriteVersion()
        {
            if ((Extensions.Included != 0) || (Extensions.OtherCount > 0))
                if (FtbsCertificate.FVersion < 3)
                    FtbsCertificate.FVersion = 3;
            if (FtbsCertificate.FVersion < 1)
                FtbsCertificate.FVersion = 1;
            if (FtbsCertificate.FVersion > 4)
                FtbsCertificate.FVersion = 4;
            return SBASN1.__Global.WriteExplicit(SBASN1.__Global.WriteInteger(FtbsCertificate.FVersion - 1, SBASN1.__Global.SB_ASN1_INTEGER));
        }

        /// <summary>
        /// Writes FGenSignatureAlgorithm as it stands, without the checks or parameter updates
        /// WriteSignatureAlgorithm makes.
        /// </summary>
        protected internal byte[] WriteSignature()
        {
            int Size = 0;
            byte[] Sig = null;
            FGenSignatureAlgorithm.SaveToBuffer(ref Sig, ref Size);
            SBUtils.__Global.SetLength(ref Sig, Size);
            FGenSignatureAlgorithm.SaveToBuffer(ref Sig, ref Size);
            SBUtils.__Global.SetLength(ref Sig, Size);
            return Sig;
        }

        /// <summary>
        /// Each bound is checked on its own: a year before 2050 is written as UTCTime, 2050 or
        /// later as GeneralizedTime, so 2049-12-31 and 2050-01-01 take different forms.
        /// </summary>
        protected internal byte[] WriteValidity()
        {
            byte[][] ValidityFields = null;
            SBUtils.__Global.SetLength(ref ValidityFields, 2);
            if (FtbsCertificate.Validity.NotBefore.Year < 2050)
                ValidityFields[0] = SBASN1.__Global.WriteUTCTime(SBUtils.__Global.DateTimeToUTCTime(FtbsCertificate.Validity.NotBefore, false));
            else
                ValidityFields[0] = SBASN1.__Global.WriteGeneralizedTime(FtbsCertificate.Validity.NotBefore);
            if (FtbsCertificate.Validity.NotAfter.Year < 2050)
                ValidityFields[1] = SBASN1.__Global.WriteUTCTime(SBUtils.__Global.DateTimeToUTCTime(FtbsCertificate.Validity.NotAfter, false));
            else
                ValidityFields[1] = SBASN1.__Global.WriteGeneralizedTime(FtbsCertificate.Validity.NotAfter);
            return SBASN1.__Global.WriteSequence(ValidityFields);
        }

        /// <summary>
        /// Subject public key info is a SEQUENCE of the key algorithm identifier DER, sized by the
        /// two-call SaveToBuffer, followed by the encoded public key.
        /// </summary>
        protected internal byte[] WriteSubjectPublicKeyInfo()
        {
            byte[][] KeyInfoFields = null;
            byte[] PubInfo = null;
            int Size = 0;
            FGenPublicKeyAlgorithm.SaveToBuffer(ref PubInfo, ref Size);
            SBUtils.__Global.SetLength(ref PubInfo, Size);
            FGenPublicKeyAlgorithm.SaveToBuffer(ref PubInfo, ref Size);
            SBUtils.__Global.SetLength(ref PubInfo, Size);
            SBUtils.__Global.SetLength(ref KeyInfoFields, 2);
            KeyInfoFields[0] = PubInfo;
            KeyInfoFields[1] = WriteSubjectPublicKey();
            return SBASN1.__Global.WriteSequence(KeyInfoFields);
        }

        /// <summary>
        /// Builds an AlgorithmIdentifier SEQUENCE: the OID is encoded by hand as tag byte,
        /// WriteSize length and content, followed by the first entry of Parameters or ASN.1 NULL
        /// when Parameters is empty. The empty string in Chain[0] only reserves the slot until the
        /// OID bytes replace it.
        /// </summary>
        protected internal byte[] WriteAlgorithmIdentifier(byte[] Algorithm, ArrayList Parameters)
        {
            ArrayList Chain = new ArrayList();
            Chain.Add("");
            if (Parameters.Count == 0)
                Chain.Add(SBASN1.__Global.WriteNULL());
            else
                Chain.Add(Parameters[0]);
            int AlgorithmLength = (Algorithm != null) ? Algorithm.Length : 0;
            byte[] SizeBuf = SBASN1.__Global.WriteSize((uint)AlgorithmLength);
            // For a 9-byte OID and a one-byte length from WriteSize, the buffer is 1 + 1 + 9 = 11
            // bytes; a null Algorithm gives a zero-length OID.
            byte[] OIDBuf = new byte[1 + SizeBuf.Length + AlgorithmLength];
            OIDBuf[0] = SBASN1.__Global.SB_ASN1_OBJECT;
            Array.Copy(SizeBuf, 0, OIDBuf, 1, SizeBuf.Length);
            if (AlgorithmLength > 0)
                Array.Copy(Algorithm, 0, OIDBuf, 1 + SizeBuf.Length, AlgorithmLength);
            Chain[0] = OIDBuf;
            return SBASN1.__Global.WriteSequence(Chain);
        }

        /// <summary>
        /// Wraps two already-encoded values, type then value, in one SEQUENCE without re-encoding
        /// them.
        /// </summary>
        protected internal byte[] WriteAttributeTypeAndValue(byte[] AttributeType, byte[] AttributeValue)
        {
            ArrayList Chain = new ArrayList();
            Chain.Add(AttributeType);
            Chain.Add(AttributeValue);
            return SBASN1.__Global.WriteSequence(Chain);
        }
    }

}
