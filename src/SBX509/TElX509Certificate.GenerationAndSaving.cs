/*
 * Builds X.509 certificates and writes them and their private keys out in several formats.
 * Synchronous generation goes through Generate, which resolves the key and signature algorithms,
 * sets up algorithm identifiers, creates or reuses key material and then calls FinishGeneration.
 * Asynchronous generation is split across BeginGenerate, AsyncOperationFinished, EndGenerate and
 * CancelGeneration, which share the FGenerationToken field. The CA slot (FCACert with
 * FCAAvailable), filled by SetCACertificate or by the Parent and Request overloads, steers
 * algorithm choice and signing. Most buffer-based save methods use one size protocol: a too-small
 * Size is replaced by the required size, so callers probe with size 0, allocate, then call again.
 */
using System.Runtime.InteropServices;

using SBAlgorithmIdentifier;
using SBPublicKeyCrypto;
using SBX509Ext;
using SBUtils;
using SBPKCS7;
using SBPKCS10;
using SBPKCS12;
using SBPKIAsync;
using System.IO;

using static SBUtils.__Global;
using static SBX509.__Global;
using static SBPKIAsync.__Global;
using static SBASN1.__Global;
using static SBMSKeyBlob.__Global;

namespace SBX509 
{
	/// <summary>
	///   The class represents an X.509 certificate and implements all operations
	///   on it.
	/// </summary>
	public partial class TElX509Certificate : TSBControlBase
	{
        public int LoadKeyFromStreamNET(Stream Stream, string Password, [DefaultParameterValue(0)] int Count)
        {
            return -1;
        }

        public void Generate(int Algorithm, int DWordsInEncryptKey)
        {
            CheckLicenseKey(); 
            // Raised before any checks so that SaveToStream rebuilds the encoding from the new
            // fields; the catch block clears it again if any step fails.
            FGenerate = true; 
            int vPublicKeyAlgorithm = 0; 
            int vSignatureAlgorithm = 0; 
            int vCAPublicKeyAlgorithm = 0;
            try
            {
                // Keeping existing key material requires FKeyMaterial to be present.
                if (FPreserveKeyMaterial && FKeyMaterial == null)
                    throw new EElX509Error("Private key not found");
                // A key without its secret part can only be used when a CA is available.
                if (FPreserveKeyMaterial && !FKeyMaterial.SecretKey && !FCAAvailable)
                    throw new EElX509Error("Private key not found");
                
                GetKeyAndSignatureAlgorithm(Algorithm, ref vPublicKeyAlgorithm, ref vSignatureAlgorithm);

                // When an existing key is kept outside the request path, its own algorithms win
                // over the requested Algorithm if the two differ in normalized form. This stops a
                // new algorithm from being paired with key material of another type.
                if (FPreserveKeyMaterial && !FGeneratingFromRequest && NormalizeAlgorithmConstant(vPublicKeyAlgorithm) != NormalizeAlgorithmConstant(PublicKeyAlgorithm))
                {
                    vPublicKeyAlgorithm = PublicKeyAlgorithm;
                    vSignatureAlgorithm = SignatureAlgorithm;
                }

                // With a CA, the signature algorithm is derived again from the CA certificate's
                // public key algorithm, replacing the one derived from Algorithm.
                if (FCAAvailable)
                    GetKeyAndSignatureAlgorithm(FCACert.PublicKeyAlgorithm, ref vCAPublicKeyAlgorithm, ref vSignatureAlgorithm);

                // 32767 is what the resolution leaves when it does not recognize an algorithm.
                if (vPublicKeyAlgorithm == 32767 || vSignatureAlgorithm == 32767)
                    throw new EElX509Error("Unknown algorithm");

                // FreeAndNil takes a ref object, so each field is routed through a local and read
                // back afterwards. Identifiers from an earlier generation are released before new
                // ones are set up.
                object Obj;
                if (FGenPublicKeyAlgorithm != null)
                {
                    Obj = FGenPublicKeyAlgorithm;
                    FreeAndNil(ref Obj);
                    FGenPublicKeyAlgorithm = Obj as TElAlgorithmIdentifier;
                }

                if (FGenSignatureAlgorithm != null)
                {
                    Obj = FGenSignatureAlgorithm;
                    FreeAndNil(ref Obj);
                    FGenSignatureAlgorithm = Obj as TElAlgorithmIdentifier;
                }

                SetupAlgorithmIdentifiers(vPublicKeyAlgorithm, vSignatureAlgorithm);
                
                // The key size is given in 32-bit words, so 32 words ask for a 1024-bit key.
                if (!FPreserveKeyMaterial)
                    GenerateKeyMaterial(DWordsInEncryptKey * 32);
                else
                {
                    // Ownership of the existing key moves to FGenKeyMaterial and FKeyMaterial is
                    // cleared, so the key is held by only one field while FinishGeneration runs.
                    FGenKeyMaterial = FKeyMaterial;
                    FKeyMaterial = null;
                }

                FinishGeneration();
            }
            catch
            {
                FGenerate = false;
                throw;
            }
        }

        public void CAGenerate(int Algorithm, int DWordsInEncryptKey)
        {
            // Generate runs as if no CA were set, so the signature algorithm comes from Algorithm
            // rather than from the CA key. The saved flag is put back after Generate returns.
            bool vCAAvailable = FCAAvailable;
            FCAAvailable = false;

            Generate(Algorithm, DWordsInEncryptKey);

            FCAAvailable = vCAAvailable;
        }

        /// <summary>
        /// Issues a certificate for Request into Certificate, with this certificate acting as the
        /// CA. This certificate therefore needs its own private key, and the request signature must
        /// verify.
        /// </summary>
        public void Generate(TElCertificateRequest Request, TElX509Certificate Certificate)
        {
            CheckLicenseKey();
            if (!PrivateKeyExists)
                throw new EElCertificateError("Private key not found");
            if (Certificate == null)
                throw new EElCertificateError("Invalid pointer");
            if (!(Request.ValidateSignature()))
                throw new EElCertificateError("Invalid request signature");

            // The target is reset first so that no fields from earlier content survive into the
            // issued certificate.
            Certificate.ClearData();

            // set CA
            Certificate.SetCACertificate(this);
            Certificate.CAAvailable = true;

            // Copy subject
            Certificate.SubjectRDN.Count = Request.Subject.Count;
            // Each RDN entry keeps its OID, value and tag, and both buffers are cloned so the
            // certificate does not share arrays with the request.
            for (int i = 0; i < Request.Subject.Count; i++)
            {            
                Certificate.SubjectRDN.set_OIDs(i, CloneBuffer(Request.Subject.get_OIDs(i)));
                Certificate.SubjectRDN[i] = CloneBuffer(Request.Subject[i]);
                Certificate.SubjectRDN.set_Tags(i, Request.Subject.get_Tags(i));
            }

            // Copy public key
            Certificate.FKeyMaterial = Request.KeyMaterial.Clone() as TElPublicKeyMaterial;
            
            // Generate
            Certificate.FGeneratingFromRequest = true;
            // These two flags make Generate keep the cloned request key and skip the algorithm
            // override. The 16 passed below is therefore only a size for key generation, which is
            // skipped here. CAAvailable being true lets the public-only key pass the secret-key
            // check.
            Certificate.FPreserveKeyMaterial = true;
            {
                Certificate.Generate(Request.PublicKeyAlgorithm, 16);
            }
        }
       
        public void Generate(TElX509Certificate Parent, int Algorithm, int DWordsInEncryptKey)
        {
            CheckLicenseKey();
            // Signing with Parent is impossible without its private key; 20483 is the same code
            // SaveKeyToBufferPVK returns when no private key exists.
            if (!Parent.PrivateKeyExists)
                RaiseX509Error(20483);
            
            // Parent is cloned into the CA slot, so later changes to Parent do not affect this
            // certificate.
            SetCACertificate(Parent);
            CAAvailable = true;
            
            Generate(Algorithm, DWordsInEncryptKey);
        }

        public void BeginGenerate(int Algorithm, int DWordsInEncryptKey)
        {
            int MaxPublicKeySize = 
                TElPublicKeyMaterial.MetaClass.Instance.
                    GetMaxPublicKeySize(FCryptoProvider);
            // DWordsInEncryptKey << 5 is the size in bits: 64 words give 2048 bits. A non-positive
            // maximum from the provider means no limit is checked.
            if ((MaxPublicKeySize > 0) && (DWordsInEncryptKey << 5 > MaxPublicKeySize))
                throw new EElX509Error("Public key is too long");

            int vPublicKeyAlgorithm = 0;
            int vSignatureAlgorithm = 0;
            GetKeyAndSignatureAlgorithm(Algorithm, ref vPublicKeyAlgorithm, ref vSignatureAlgorithm);
            // Unlike Generate, the asynchronous path copies the CA certificate's
            // SignatureAlgorithm directly.
            if (FCAAvailable)
                vSignatureAlgorithm = FCACert.SignatureAlgorithm;
            if (vPublicKeyAlgorithm == 32767 || vSignatureAlgorithm == 32767)
                throw new EElX509Error("Unknown algorithm");
            
            SetupAlgorithmIdentifiers(vPublicKeyAlgorithm, vSignatureAlgorithm);

            int normalizedAlgorithmForm = NormalizeAlgorithmConstant(vPublicKeyAlgorithm);

            // Only the two normalized forms tested here start background work on the global async
            // calculator, RSA or DSA, each sized in bits. Any other form throws before FGenerate
            // is set.
            if (normalizedAlgorithmForm == 29697)
                FGenerationToken = GetGlobalAsyncCalculator().
                    BeginRSAGeneration(DWordsInEncryptKey * 32);
            else if (normalizedAlgorithmForm == 29698)
                FGenerationToken = GetGlobalAsyncCalculator().
                    BeginDSAGeneration(DWordsInEncryptKey * 32);
            else throw new EElX509Error("Invalid public key algorithm");

            // Set only after the token exists, so a failed start leaves FGenerate untouched.
            FGenerate = true;
        }

        public void BeginGenerate(TElX509Certificate Parent, int Algorithm, int DWordsInEncryptKey)
        {
            CheckLicenseKey();
            if (!Parent.PrivateKeyExists)
                RaiseX509Error(20483);

            SetCACertificate(Parent);
            CAAvailable = true;

            BeginGenerate(Algorithm, DWordsInEncryptKey);
        }

        /// <summary>
        /// Must follow BeginGenerate. It blocks on nothing itself, so callers can poll
        /// AsyncOperationFinished first.
        /// </summary>
        public void EndGenerate()
        {
            if (FGenerationToken == null)
                throw new EElX509Error("Certificate is not being generated (use BeginGenerate() method)");

            object Obj;
            try
            {
                // Key material left from an earlier generation is released before the completion
                // step fills FGenKeyMaterial again.
                if (FGenKeyMaterial != null)
                {
                    Obj = FGenKeyMaterial;
                    FreeAndNil(ref Obj);
                    FGenKeyMaterial = Obj as TElPublicKeyMaterial;
                }
                    
                // The completion routine is chosen from the identifier type that BeginGenerate
                // installed, and RSA, RSA-OAEP and RSA-PSS identifiers share one routine.
                if (FGenPublicKeyAlgorithm is TElRSAAlgorithmIdentifier
                    || FGenPublicKeyAlgorithm is TElRSAOAEPAlgorithmIdentifier
                    || FGenPublicKeyAlgorithm is TElRSAPSSAlgorithmIdentifier)
                    CompleteRSAGeneration();
                else if (FGenPublicKeyAlgorithm is TElDSAAlgorithmIdentifier)
                    CompleteDSAGeneration();
                else throw new EElX509Error("Invalid public key algorithm");
            }
            finally
            {
                // The token is released even when completion throws, so a failed EndGenerate
                // cannot be retried and BeginGenerate must be called again.
                if (FGenerationToken != null)
                {
                    Obj = FGenerationToken;
                    FreeAndNil(ref Obj);
                    FGenerationToken = Obj as TElPublicKeyComputationToken;
                }
            }
            
            // Reached only when completion succeeded.
            FinishGeneration();
        }

        public void CancelGeneration()
        {
            if (FGenerationToken != null)
            {
                // The finally block releases the token and both generation identifiers even if
                // Cancel throws, leaving no generation in progress.
                try
                {
                    FGenerationToken.Cancel();
                }
                finally
                {
                    object Obj = FGenerationToken;
                    FreeAndNil(ref Obj);
                    FGenerationToken = Obj as TElPublicKeyComputationToken;

                    if (FGenPublicKeyAlgorithm != null)
                    {
                        Obj = FGenPublicKeyAlgorithm;
                        FreeAndNil(ref Obj);
                        FGenPublicKeyAlgorithm = Obj as TElAlgorithmIdentifier;
                    }

                    if (FGenSignatureAlgorithm != null)
                    {
                        Obj = FGenSignatureAlgorithm;
                        FreeAndNil(ref Obj);
                        FGenSignatureAlgorithm = Obj as TElAlgorithmIdentifier;
                    }
                }
            }
            else throw new EElX509Error(
                "Certificate is not being generated (use BeginGenerate() method)");
        }

        public bool AsyncOperationFinished()
        {
            // Returns false when no asynchronous generation was started or after it has been ended
            // or cancelled.
            return FGenerationToken != null && FGenerationToken.Finished;
        }

		/// <summary>
		///   Saves the certificate to a buffer in binary (DER) form.
		/// </summary>
		public bool SaveToBuffer(out byte[] Buffer)
		{
            // The result is a fresh array of exactly FAllSize bytes copied from FPData, the stored
            // encoding. Certificates built by Generate but not yet reloaded are written by
            // SaveToStream instead.
            Buffer = null;
            SetLength(ref Buffer, FAllSize);

            Move(FPData, 0, Buffer, 0, FAllSize);
            return true;
		}

		/// <summary>
		///   Saves the certificate to a buffer in binary (DER) form.
		/// </summary>
		public bool SaveToBuffer(ref byte[] Buffer, ref int Size)
		{
			bool Result = true;
            
			// Buffer-size protocol: when the caller's capacity is too small, Size receives the
			// required length, nothing is copied and false is returned. Otherwise Size is set to
			// the bytes written.
			if (Size < FAllSize)
            {
                Size = FAllSize;
				Result = false;
            }
			else
			{
                Size = FAllSize;
                Move(FPData, 0, Buffer, 0, FAllSize);
			}
			return Result;
		}

        /// <summary>
        ///   Saves the certificate private key to a buffer in binary (DER) form.
        /// </summary>
        public bool SaveKeyToBuffer(out byte[] Buffer)
        {
            Buffer = null;
            int size = -1;
            // A Size of -1 selects the self-sizing path of the overload below.
            return SaveKeyToBuffer(ref Buffer, ref size);
        }

        /// <summary>
        ///   Saves the certificate private key to a buffer in binary (DER) form.
        /// </summary>
        public bool SaveKeyToBuffer(ref byte[] Buffer, ref int Size)
        {
            // Any exception from the key material is turned into a false result.
            bool Result = false;
            try
            {
                if (FKeyMaterial != null)
                {
                    // Self-sizing path: the first SaveSecret with size 0 reports the needed
                    // length, the buffer is grown, the second call fills it, and the final
                    // SetLength trims it to the written length.
                    if (Size == -1)
                    {
                        Size = 0;                        
                        FKeyMaterial.SaveSecret(ref Buffer, 0, ref Size);
                        SetLength(ref Buffer, Size);
                        FKeyMaterial.SaveSecret(ref Buffer, 0, ref Size);
                        SetLength(ref Buffer, Size);
                        Result = true;
                    }
                    else
                    {
                    // Caller-sized path: the length is probed into a scratch array so the caller's
                    // buffer is written only when it is big enough. For example, a 600-byte key
                    // with Size 512 returns false with Size set to 600.
                    int vCurKeySize = 0;
                    byte[] vSizeProbe = null;
                    FKeyMaterial.SaveSecret(ref vSizeProbe, 0, ref vCurKeySize);

                    if (vCurKeySize <= Size)
                    {
                        FKeyMaterial.SaveSecret(ref Buffer, 0, ref vCurKeySize);
                        Result = true;
                    }
                    else
                        Result = false;
                    Size = vCurKeySize;
                    }
                }
                else
                    Result = false;
            }
            catch
            {
                Result = false;
            }
            return Result;
        }

        /// <summary>
        ///   Saves the certificate to a buffer in PEM form.
        /// </summary>
        public bool SaveToBufferPEM(out byte[] Buffer, string PassPhrase)
        {
            Buffer = null;
            int size = -1;
            return SaveToBufferPEM(ref Buffer, ref size, PassPhrase);
        }

        /// <summary>
        ///   Saves the certificate to a buffer in PEM form.
        /// </summary>
        public bool SaveToBufferPEM(ref byte[] Buffer, ref int Size, string PassPhrase)
        {
            // The DER bytes are copied into a local array of exactly FAllSize bytes before PEM
            // encoding.
            byte[] cert = new byte[0];
            SetLength(ref cert, FAllSize);
            int vSize = FAllSize;
            SaveToBuffer(ref cert, ref vSize);

            // A null or empty passphrase produces an unencrypted PEM block.
            bool Encrypt = !(PassPhrase == null || (PassPhrase.Length == 0));

            int size = Size;
            // Encode may change size to report the needed or written length, and that value is
            // passed back through Size.
            bool result = SBPEM.__Global.Encode(cert, ref Buffer, ref size, "CERTIFICATE", Encrypt, PassPhrase);
            Size = size;
            return result;
        }

        /// <summary>
        ///   Saves the certificate private key to a buffer in PEM form.
        /// </summary>
        public bool SaveKeyToBufferPEM(out byte[] Buffer, string PassPhrase)
        {
            Buffer = null;
            byte[] key;
            // The key is fetched through the self-sizing overload and encoded whole, with size -1
            // passed to Encode.
            SaveKeyToBuffer(out key);

            bool Encrypt = !(PassPhrase == null || (PassPhrase.Length == 0));
            string KeyType;
            // The PEM label follows the subject key algorithm: 0 gives the RSA label, 4 DSA, 6 DH
            // and 21 EC, and anything else the generic label.
            if (FtbsCertificate.FSubjectPublicKeyInfo.PublicKeyAlgorithm == 0)
                KeyType = "RSA PRIVATE KEY";
            else if (FtbsCertificate.FSubjectPublicKeyInfo.PublicKeyAlgorithm == 4)
                KeyType = "DSA PRIVATE KEY";
            else if (FtbsCertificate.FSubjectPublicKeyInfo.PublicKeyAlgorithm == 6)
                KeyType = "DH PRIVATE KEY";
            else if (FtbsCertificate.FSubjectPublicKeyInfo.PublicKeyAlgorithm == 21)
                KeyType = "EC PRIVATE KEY";
            else
                KeyType = "PRIVATE KEY";

            int size = -1;
            return SBPEM.__Global.Encode(key, ref Buffer, ref size, KeyType, Encrypt, PassPhrase);
        }

        /// <summary>
        ///   Saves the certificate private key to a buffer in PEM form.
        /// </summary>
        public bool SaveKeyToBufferPEM(ref byte[] Buffer, ref int Size, string PassPhrase)
        {
            // Two-pass fetch: with size 0 the first call only reports the key length, then the
            // array is grown to it and filled.
            byte[] key = new byte[0];
            int size = 0;
            SetLength(ref key, 0);
            SaveKeyToBuffer(ref key, ref size);
            SetLength(ref key, size);
            SaveKeyToBuffer(ref key, ref size);

            // No key material, or an empty key, yields Size 0 and false before any encoding.
            if (size == 0)
            {
                Size = 0;
                return false;
            }

            bool Encrypt = !(PassPhrase == null || (PassPhrase.Length == 0));
            string KeyType;
            // Unlike the out overload, values 11 and 12 also get the RSA label here.
            if (FtbsCertificate.FSubjectPublicKeyInfo.PublicKeyAlgorithm == 0
                || FtbsCertificate.FSubjectPublicKeyInfo.PublicKeyAlgorithm == 11
                || FtbsCertificate.FSubjectPublicKeyInfo.PublicKeyAlgorithm == 12)
                KeyType = "RSA PRIVATE KEY";
            else if (FtbsCertificate.FSubjectPublicKeyInfo.PublicKeyAlgorithm == 4)
                KeyType = "DSA PRIVATE KEY";
            else if (FtbsCertificate.FSubjectPublicKeyInfo.PublicKeyAlgorithm == 6)
                KeyType = "DH PRIVATE KEY";
            else if (FtbsCertificate.FSubjectPublicKeyInfo.PublicKeyAlgorithm == 21)
                KeyType = "EC PRIVATE KEY";
            else
                KeyType = "PRIVATE KEY";

            int vSize = Size;
            bool Result = SBPEM.__Global.Encode(key, ref Buffer, ref vSize, KeyType, Encrypt, PassPhrase);
            Size = vSize;
            return Result;
        }

		/// <summary>
        ///   Saves the certificate to a buffer in PFX (PKCS#12) form.
        /// </summary>
        public int SaveToBufferPFX(out byte[] Buffer, string Password, int KeyEncryptionAlgorithm, int CertEncryptionAlgorithm)
		{
		    // The first call is made with a 4096-byte array but size 0 as its stated capacity.
		    int size = 0;
            Buffer = null;
            SetLength(ref Buffer, 4096); 
		    int Result = SaveToBufferPFX(ref Buffer, ref size, Password, 
                KeyEncryptionAlgorithm, CertEncryptionAlgorithm);
			// 7956 is the result this class itself returns when the target is too small. In that
			// case the buffer is resized to the reported length and the save repeats. On success
			// the array is trimmed to the written length.
			if (Result == 7956)
			{
                SetLength(ref Buffer, size);
                Result = SaveToBufferPFX(ref Buffer, ref size, Password, 
                    KeyEncryptionAlgorithm, CertEncryptionAlgorithm);
			}
            else if (Result == 0)
                SetLength(ref Buffer, size);
			return Result;
        }

        /// <summary>
        ///   Saves the certificate to a buffer in PFX (PKCS#12) form.
        /// </summary>

		public int SaveToBufferPFX(ref byte[] Buffer, ref int Size, string Password, int KeyEncryptionAlgorithm, int CertEncryptionAlgorithm)
		{
			TElPKCS12Message Message = new TElPKCS12Message();
			try
			{
				// The PKCS#12 message uses 2048 iterations. It is released in the finally block
				// whether or not saving succeeds.
				Message.Iterations = 2048;
				Message.KeyEncryptionAlgorithm = KeyEncryptionAlgorithm;
				Message.CertEncryptionAlgorithm = CertEncryptionAlgorithm;
				Message.Password = Password;
                    Message.Certificates.Add(this, true);
                    int result = Message.SaveToBuffer(ref Buffer, ref Size);
                    return result;
			}
			finally
			{
				object Obj = Message;
				FreeAndNil(ref Obj);
			}
        }

        /// <summary>
        ///   Saves the certificate to a buffer in PFX (PKCS#12) form.
        /// </summary>
        public int SaveToBufferPFX(ref byte[] Buffer, int StartIndex, ref int Size, string Password)
		{
		    byte[] TempBuff;
			// Uses fixed algorithm constants, the same pair SaveToStreamPFX uses when none are
			// given.
			int Result = SaveToBufferPFX(out TempBuff, Password, 29187, 
                29189);
			if (Result == 0)
			{
                // Size is compared with the whole encoded length. When it is smaller, the required
                // length is reported with 7956. Otherwise the bytes are copied at StartIndex and
                // Size becomes the length written.
                if (TempBuff.Length > Size)
                {
                    Size = TempBuff.Length;
                    Result = 7956;
                }
                else
                {
                    Size = TempBuff.Length;
                    Move(TempBuff, 0, Buffer, StartIndex, Size);
                }
			}
            return Result;
		}

        /// <summary>
        ///   Saves the certificate to a buffer in SPC form.
        /// </summary>
        public int SaveToBufferSPC(out byte[] Buffer)
        {
            // Two passes: the first call only learns the size, and the second fills a buffer of
            // that size, which is then trimmed to the written length.
            int size = 0;
            Buffer = null;
            SaveToBufferSPC(ref Buffer, ref size);
            SetLength(ref Buffer, size);
            int Result = SaveToBufferSPC(ref Buffer, ref size);
            SetLength(ref Buffer, size);
            return Result;
        }

        /// <summary>
        ///   Saves the certificate to a buffer in SPC form.
        /// </summary>
        public int SaveToBufferSPC(ref byte[] Buffer, ref int Size)
		{
            TElPKCS7Message Message = new TElPKCS7Message();

            try
            {
                // The output is a signed-data structure with version 1 that carries only this
                // certificate. 0 means saved, and 20487 means the message's SaveToBuffer reported
                // failure.
                Message.ContentType = TSBPKCS7ContentType.ctSignedData;
                Message.SignedData.Version = 1;
                Message.SignedData.Certificates.Add(this, true);
                if (Message.SaveToBuffer(ref Buffer, ref Size))
                    return 0;
                else 
                    return 20487;
            }
            finally
            {
                object Obj = Message;
                FreeAndNil(ref Obj);
            }
        }

        /// <summary>
        ///   Saves the certificate private key to a buffer in MS format.
        /// </summary>
        public int SaveKeyToBufferMS(out byte[] Buffer)
        {
            Buffer = null;
            int size = -1;
            return SaveKeyToBufferMS(ref Buffer, ref size);
        }

        /// <summary>
        ///   Saves the certificate private key to a buffer in MS format.
        /// </summary>
        public int SaveKeyToBufferMS(ref byte[] Buffer, ref int Size)
        {
            byte[] BinaryKey;
            int Result;
            bool Status;

            // 8453 is returned when no private key can be fetched, and 8454 when the key algorithm
            // is neither 0 nor 4.
            if (!SaveKeyToBuffer(out BinaryKey))
                return 8453;
            // The caller's capacity is saved before WriteMSKeyBlob can overwrite Size. This lets a
            // failure be sorted into 8452 when more room is needed and 8450 otherwise.
            int vSize = Size;
            if(PublicKeyAlgorithm == 0)
                Status = WriteMSKeyBlob(BinaryKey, ref Buffer, ref Size, 1);
            else if(PublicKeyAlgorithm == 4)
                Status = WriteMSKeyBlob(BinaryKey, ref Buffer, ref Size, 2);
            else
                return 8454;

            if (!Status)
                if (vSize < Size)
                    Result = 8452; 
                else
                    Result = 8450;
            else
                Result = 0;
            return Result;
        }

        public int SaveKeyToBufferNET(out byte[] Buffer)
        {
            Buffer = null;
            return -1;
        }

        public int SaveKeyToBufferNET(ref byte[] Buffer, ref int Size)
        {
            return -1;
        }

        /// <summary>
        ///   Saves the certificate private key to a buffer in PVK form.
        /// </summary>
		public int SaveKeyToBufferPVK(out byte[] Buffer, string Password, [DefaultParameterValue(true)] bool UseStrongEncryption)
        {
            int size = 0;
            Buffer = null;
            SaveKeyToBufferPVK(ref Buffer, ref size, Password, UseStrongEncryption);
            SetLength(ref Buffer, size);
            int Result = SaveKeyToBufferPVK(ref Buffer, ref size, Password, UseStrongEncryption);
            SetLength(ref Buffer, size);
            return Result;
        }

        /// <summary>
        ///   Saves the certificate private key to a buffer in PVK form.
        /// </summary>
        public unsafe int SaveKeyToBufferPVK(ref byte[] Buffer, ref int Size, string Password, [DefaultParameterValue(true)] bool UseStrongEncryption)
		{
		    byte[] SecretKey = null;
		    byte[] KeyBlob = new byte[0];
			int KeyLen = 0;
			// With KeyLen 0, SaveKeyToBuffer only reports the key length. A zero length or a
			// missing private key ends with 20483, and otherwise the key is fetched into an array
			// of that length.
			SaveKeyToBuffer(ref SecretKey, ref KeyLen);
		    if ((KeyLen == 0) || (!PrivateKeyExists))
				return 20483;
			else
			{
                SetLength(ref SecretKey, KeyLen);
				if (!SaveKeyToBuffer(ref SecretKey, ref KeyLen))
			        return 20483;
			}

            SetLength(ref SecretKey, KeyLen);

		    byte SbKeyType;
			// Only algorithm values 0 and 4 map to blob key types, 1 and 2; other keys return
			// 20484.
			if (PublicKeyAlgorithm == 0)
				SbKeyType = 1;
			else if (PublicKeyAlgorithm == 4)
				SbKeyType = 2;
			else
				return 20484;

			int MsKeyLen = 0;
			// WriteMSKeyBlob is called twice, first to learn MsKeyLen and then to fill an array of
			// that size.
			WriteMSKeyBlob(SecretKey, ref KeyBlob, ref MsKeyLen, SbKeyType);
            SetLength(ref KeyBlob, MsKeyLen);
			if (!WriteMSKeyBlob(SecretKey, ref KeyBlob, ref MsKeyLen, SbKeyType))
				return 20485;
			// The blob must hold at least 8 bytes because encryption below starts at offset 8,
			// leaving the first 8 bytes in clear.
			if (MsKeyLen < 8)
				return 20486;

		    byte[] EncSalt = null;
		    TPVKHeader Header = new TPVKHeader();
		    // With a password, the output is header, then 16 salt bytes, then the blob. For
		    // MsKeyLen 100 and header size H, 116 + H bytes are needed, and 92 of the blob bytes
		    // are RC4-encrypted.
		    if (Password != null && Password.Length > 0)
			{
			    int PVKLen = MsKeyLen + 16 + sizeof(TPVKHeader);
                if (Size < PVKLen)
                {
                    Size = PVKLen;
                    return 20487;
                }
                EncSalt = GenerateSalt();
                // The key comes from the password bytes and a fresh salt. The third argument is
                // UseStrongEncryption inverted.
                byte[] Key = __Global.PVK_DeriveKey(BytesOfString(Password), EncSalt, !(UseStrongEncryption));

                byte[] TmpBuff = new byte[0];

			    SetLength(ref TmpBuff, MsKeyLen - 8);
                Move(KeyBlob, 8, TmpBuff, 0, TmpBuff.Length);

				// Encryption runs on a copy of the blob tail, which is then written back at offset
				// 8 of KeyBlob.
				RC4Crypt(Key, ref TmpBuff);
                Move(TmpBuff, 0, KeyBlob, 8, MsKeyLen - 8);

				Header.encrypted = 1;
				Header.saltlen = 16;
			}
			else
			{
			    // Without a password, the output is just header and blob with a salt length of 0,
			    // and 20487 reports a capacity that is too small.
			    int PVKLen = MsKeyLen + sizeof(TPVKHeader);
                if (Size < PVKLen)
                {
                    Size = PVKLen;
					return 20487;
                }

				Header.encrypted = 0;
				Header.saltlen = 0;
			}
			Header.magic = 0xB0B5F11E;
			Header.reserved = 0;
            if (SbKeyType == 1)
                Header.keytype = 1;
            else
                Header.keytype = 2;
			Header.keylen = (uint)MsKeyLen;

            // Order in the buffer: header bytes, then saltlen salt bytes, then the blob at offset
            // header size plus saltlen. Size is then set to the total.
            Move(StructureToByteArray(Header), 0, Buffer, 0, sizeof(TPVKHeader));
            Move(EncSalt, 0, Buffer, sizeof(TPVKHeader), (int)Header.saltlen);
            Move(KeyBlob, 0, Buffer, (int)(sizeof(TPVKHeader) + Header.saltlen), MsKeyLen);

			Size = (int)(sizeof(TPVKHeader) + Header.saltlen + MsKeyLen);

			return 0;
        }

        public void SaveToStream(Stream Stream)
        {
            byte[][] Container = null;            
            // After Generate, the certificate is re-encoded from its current fields. The signature
            // is computed over the TBS bytes in Container[0], so that element must be built first.
            // Otherwise the stored encoding is written as is.
            if (FGenerate)
            {
                SetLength(ref Container, 3);
                Container[0] = WriteTBSCertificate();
                Container[1] = WriteSignatureAlgorithm();
                Container[2] = WriteSignatureValue(Container[0]);
                byte[] Body = WriteSequence(Container);
                Stream.Write(Body, 0, Body?.Length ?? 0);
            }
            else
                Stream.Write(FPData, 0, FAllSize);
        }

        public void SaveKeyToStream(Stream Stream)
        {
            byte[] temp = new byte[0];
            // Two-pass fetch with size 0: the first call learns the key length and the second
            // fills an array of that length.
            int Size = 0;
            SetLength(ref temp, Size);
            SaveKeyToBuffer(ref temp, ref Size);
            SetLength(ref temp, Size);
            SaveKeyToBuffer(ref temp, ref Size);
            Stream.Write(temp, 0, Size);
        }

        public void SaveToStreamPEM(Stream Stream, string PassPhrase)
        {
            byte[] temp = new byte[0];
            // The PEM buffer is preallocated at four times the DER size and that capacity is
            // passed in. Only the Size bytes reported back are written to the stream.
            SetLength(ref temp, FAllSize * 4);
            int Size = temp?.Length ?? 0;
            SaveToBufferPEM(ref temp, ref Size, PassPhrase);
            Stream.Write(temp, 0, Size);
        }

        public void SaveKeyToStreamPEM(Stream Stream, string PassPhrase)
        {
            byte[] temp = new byte[0];
            // The first call with size 0 reports the PEM length and returns false, so the buffer
            // can be grown before the real call.
            int Size = 0;
            SetLength(ref temp, Size);
            SaveKeyToBufferPEM(ref temp, ref Size, PassPhrase);
            SetLength(ref temp, Size);
            SaveKeyToBufferPEM(ref temp, ref Size, PassPhrase);
            Stream.Write(temp, 0, Size);
        }


        public int SaveToStreamPFX(Stream Stream, string Password, int KeyEncryptionAlgorithm, int CertEncryptionAlgorithm)
        {
            byte[] temp = new byte[0];
            int Size = 0;
            SetLength(ref temp, 0);
            // Sizing pass followed by the real pass, and the stream receives bytes only when the
            // second call returns 0.
            SaveToBufferPFX(ref temp, ref Size, Password, KeyEncryptionAlgorithm, CertEncryptionAlgorithm);
            SetLength(ref temp, Size);
            int Result = SaveToBufferPFX(ref temp, ref Size, Password, KeyEncryptionAlgorithm, CertEncryptionAlgorithm);
            if (Result == 0)
                Stream.Write(temp, 0, Size);
            return Result;
        }

        public int SaveToStreamPFX(Stream Stream, string Password)
        {
            return SaveToStreamPFX(Stream, Password, 29187, 29189);
        }


        public int SaveToStreamSPC(Stream Stream)
        {
            // Starts from a null buffer with capacity 0, so the first call only reports the needed
            // length.
            byte[] temp = null;
            int Size = 0;
            SaveToBufferSPC(ref temp, ref Size);
            SetLength(ref temp, Size);
            int Result = SaveToBufferSPC(ref temp, ref Size);
            if (Result == 0)
                Stream.Write(temp, 0, Size);
            return Result;
        }

        /// <summary>
        /// Writes the raw private value rather than an encoded key: the private exponent for
        /// algorithm 0, X for 4 and 6, and an empty array otherwise. The size protocol is the same
        /// as in SaveToBuffer.
        /// </summary>
        public bool SaveKeyValueToBuffer(ref byte[] Buffer, ref int Size)
        {
            if (FKeyMaterial == null)
                return false;

            byte[] val;
            switch (PublicKeyAlgorithm)
            {
                case 0:
                    val = (FKeyMaterial as TElRSAKeyMaterial).PrivateExponent;
                    break;
                case 4:
                    val = (FKeyMaterial as TElDSAKeyMaterial).X;
                    break;
                case 6:
                    val = (FKeyMaterial as TElDHKeyMaterial).X;
                    break;
                default:
                    val = EmptyArray;
                    break;
            }

            // A null value counts as length 0, so with an empty value any non-negative Size
            // succeeds and copies nothing.
            if (Size >= (val?.Length ?? 0))
            {
                Size = val?.Length ?? 0;
                Move(val, 0, Buffer, 0, Size);
                return true;
            }
            else
            {
                Size = val?.Length ?? 0;
                return false;
            }
        }

        public int SaveKeyToStreamMS(Stream Stream)
        {
            byte[] temp = new byte[0];
            int Size = 0;
		    // Sizing pass with capacity 0, then the real pass; the stream is written only when the
		    // result is 0.
		    SaveKeyToBufferMS(ref temp, ref Size);
            SetLength(ref temp, Size);
		    int Result = SaveKeyToBufferMS(ref temp, ref Size);
			if (Result == 0)
			    Stream.Write(temp, 0, Size);
		    return Result;
        }

        public int SaveKeyToStreamNET(Stream Stream, string Password)
        {
            return -1;
	    }

	    public int SaveKeyToStreamPVK(Stream Stream, string Password, [DefaultParameterValue(true)] bool UseStrongEncryption)
	    {
            byte[] temp = new byte[0];
            int Size = 0;
		    // Sizing pass with capacity 0, then the real pass into a buffer of the reported size;
		    // the stream is written only when the result is 0.
		    SaveKeyToBufferPVK(ref temp, ref Size, Password, UseStrongEncryption);
            SetLength(ref temp, Size);
		    int Result = SaveKeyToBufferPVK(ref temp, ref Size, Password, UseStrongEncryption);
			if (Result == 0)
			    Stream.Write(temp, 0, Size);
		    return Result;
        }

        /// <summary>Sets the issuer DN.</summary>
        /// <param name="Issuer"> The issuer DN.</param>
        public void SetIssuer(TName Issuer)
        {
            FNewIssuer = Issuer;
        }

        /// <summary>Sets the subject DN.</summary>
        /// <param name="Subject">The subject DN.</param>
        public void SetSubject(TName Subject)
        {
            FNewSubject = Subject;
        }

        /// <summary>Sets the CA certificate.</summary>
        /// <param name="Buffer"> Buffer containing the CA certificate.</param>
        public void SetCACertificate(byte[] Buffer)
        {
            // The CA slot is created on first use and reused afterwards.
            // AdjustCACertificateProperties runs after every load so that dependent properties
            // follow the new CA.
            if (FCACert == null)
                FCACert = new TElX509Certificate((TSBComponentBase)null);
            FCACert.LoadFromBuffer(Buffer);
            AdjustCACertificateProperties();
        }

        /// <summary>Sets the CA private key.</summary>
        /// <param name="Buffer">Buffer containing the CA private key.</param>
         public void SetCAPrivateKey(byte[] Buffer)
        {
            // FCACert is created only by SetCACertificate, so this must be called after it;
            // otherwise FCACert is null and the call throws.
            FCACert.LoadKeyFromBuffer(Buffer);
        }

        /// <summary>Sets the CA certificate.</summary>
        /// <param name="Cert">CA certificate.</param>
        public void SetCACertificate(TElX509Certificate Cert)
        {
            if (FCACert == null)
                FCACert = new TElX509Certificate((TSBComponentBase)null);
            // Cert is cloned into the existing CA slot, so the slot does not share state with the
            // caller's object.
            Cert.Clone(FCACert, true);
            AdjustCACertificateProperties();
        }

	}
}
