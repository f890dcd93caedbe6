/*
 * Builds, parses, signs and verifies PKCS#10 certificate requests, and imports and exports the key
 * pair behind them. Generate creates or reuses key material, DER-encodes the request info, signs
 * it, and writes the result into FSource. It then re-parses those bytes through LoadFromBuffer so
 * that every parsed field matches what a loaded request would hold. LoadFromBuffer accepts DER or
 * base64, and ProcessRoot fills the fields, keeping the exact signed bytes in FTBS for
 * CheckSignature. Most buffer-returning methods follow a two-pass size protocol: a first call
 * reports the needed length, and a second call fills a buffer of that length.
 */
using System;
using System.IO;
using SBUtils;
using SBCryptoProv;
using SBX509Ext;
using SBHashFunction;
using SBX509;
using SBRDN;
using SBPublicKeyCrypto;
using SBASN1Tree;
using SBAlgorithmIdentifier;
using SBRC4;
using SBPKCS7Utils;
using static SBUtils.__Global;
using static SBConstants.__Global;
using static SBASN1.__Global;

namespace SBPKCS10
{
	/// <summary>
	/// Holds one certificate request. FSource is the encoded form that the save methods return. The
	/// other fields are either parsed from FSource or used to build it.
	/// </summary>
	public class TElCertificateRequest : TSBControlBase
	{
		/// <summary>
		/// Encoded request bytes that SaveToBuffer copies out. This is set only by a successful
		/// LoadFromBuffer or by Generate.
		/// </summary>
		private Byte[] FSource;
		private TElRelativeDistinguishedName FName;
		private TElPKCS7Attributes FAttributes;
		private int FVersion;
		private byte[] FPublicKey;
		private TElAlgorithmIdentifier FSignatureAlgorithmIdentifier;
		private TElAlgorithmIdentifier FAlgorithmIdentifier;
		private byte[] FSignature;
		private TElCertificateExtensions FExtensions;
		private bool FDisposed;
		/// <summary>
		/// Key pair or public key behind the request. After a load it holds only the public key
		/// from the request; after Generate or LoadKey* it also holds the secret part.
		/// </summary>
		private TElPublicKeyMaterial FKeyMaterial;
		/// <summary>
		/// Exact bytes of the CertificationRequestInfo, copied from the loaded buffer, that
		/// CheckSignature hashes.
		/// </summary>
		private byte[] FTBS;
		/// <summary>
		/// Bit flags. Bit 1 adds a subject key identifier extension, bit 2 selects the alternative
		/// extensions-attribute OID, and bit 4 forces string tags in the subject name.
		/// </summary>
		private short FOptions;
		private bool FPreserveKeyMaterial;

		/// <summary>
		/// Resets every parsed field before a new load. The subject and attribute containers are
		/// emptied, not freed, so references handed out through Subject and Attributes stay valid.
		/// </summary>
		protected void ClearInfo()
		{
			FName.Count = 0;
			FAttributes.Count = 0;
			FVersion = 0;
			SetLength(ref FPublicKey, 0);
			SetLength(ref FSignature, 0);
			object TempObj = null;
			if (FAlgorithmIdentifier != null)
			{
				TempObj = FAlgorithmIdentifier;
				FreeAndNil(ref TempObj);
				FAlgorithmIdentifier = (TElAlgorithmIdentifier)TempObj;
			}
			if (FSignatureAlgorithmIdentifier != null)
			{
				TempObj = FSignatureAlgorithmIdentifier;
				FreeAndNil(ref TempObj);
				FSignatureAlgorithmIdentifier = (TElAlgorithmIdentifier)TempObj;
			}
			if (FKeyMaterial != null)
			{
				TempObj = FKeyMaterial;
				FreeAndNil(ref TempObj);
				FKeyMaterial = (TElPublicKeyMaterial)TempObj;
			}

			SetLength(ref FSource, 0);
			FExtensions.ClearExtensions();
		}

		/// <summary>
		/// Order matters here: the request info is encoded first, Sign stores its signature in
		/// FSignature, and only then can WriteSignature encode that value. The output is SEQUENCE {
		/// info, signatureAlgorithm, BIT STRING signature }.
		/// </summary>
		protected byte[] WriteCertificateRequest()
		{
			byte[][] ResBuf = new byte[3][];

			ResBuf[0] = WriteCertificationRequestInfo();
			FSignature = Sign(ResBuf[0]);
			ResBuf[1] = WriteSignatureAlgorithm();
			ResBuf[2] = WriteSignature();

			return SBASN1.__Global.WriteSequence(ResBuf);
		}

		/// <summary>
		/// Encodes SEQUENCE { version, subject, subjectPublicKeyInfo, [0] attributes }. The
		/// attributes element is written even when it is empty.
		/// </summary>
		protected byte[] WriteCertificationRequestInfo()
		{
			byte[][] ResBuf = new byte[4][];

			ResBuf[0] = SBASN1.__Global.WriteInteger(FVersion, SB_ASN1_INTEGER);
			ResBuf[1] = WriteName(FName);
			ResBuf[2] = WriteSubjectPublicKeyInfo();
			ResBuf[3] = WriteAttributes();

			return SBASN1.__Global.WriteSequence(ResBuf);
		}

		/// <summary>
		/// Returns an empty buffer when no signature algorithm is set. Otherwise the first
		/// SaveToBuffer call only reports the size, and the second fills the resized buffer.
		/// </summary>
		protected byte[] WriteSignatureAlgorithm()
		{
			byte[] ResBuf = null;

			if (FSignatureAlgorithmIdentifier == null)
			{
				ResBuf = EmptyBuffer;
				return ResBuf;
			}

			int MSSize = 0;
			FSignatureAlgorithmIdentifier.SaveToBuffer(ref ResBuf, ref MSSize);
			SetLength(ref ResBuf, MSSize);
			if (MSSize > 0)
			{
				FSignatureAlgorithmIdentifier.SaveToBuffer(ref ResBuf, ref MSSize);
				SetLength(ref ResBuf, MSSize);
			}

			return ResBuf;
		}

		protected byte[] WriteSignature()
		{
			return SBASN1.__Global.WriteBitString(FSignature);
		}

		/// <summary>
		/// Encodes a subject name to DER. When option bit 4 is set, the tags are rewritten on the
		/// passed object itself, so the caller's Subject keeps the new tags afterwards.
		/// </summary>
		protected byte[] WriteName(TElRelativeDistinguishedName Name)
		{
			int i;
			TElASN1ConstrainedTag ASN1Tag;
			byte[] ResBuf;

			// force IA5 string if subject contains the e-mail element
			if ((FOptions & 4) != 0)
			{
				for (i = 0; i <= Name.Count - 1; i++)
				{
					if (CompareContent(Name.get_OIDs(i), SB_CERT_OID_EMAIL))
						Name.set_Tags(i, SB_ASN1_IA5STRING);
					else
						Name.set_Tags(i, SB_ASN1_PRINTABLESTRING);
				}

			}

			ResBuf = EmptyBuffer;
			ASN1Tag = new TElASN1ConstrainedTag();
			try
			{
				// When SaveToTag fails, the result stays the empty buffer rather than raising an
				// error.
				if (Name.SaveToTag(ASN1Tag))
				{
					i = 0;
					// Two-pass write: with i starting at 0 the first call yields the needed size,
					// and the second call fills the buffer resized to that size.
					ASN1Tag.SaveToBuffer(ref ResBuf, ref i);
					SetLength(ref ResBuf, i);
					ASN1Tag.SaveToBuffer(ref ResBuf, ref i);
					SetLength(ref ResBuf, i);
				}
			}
			finally
			{
				object TempObj = (Object)(ASN1Tag);
				FreeAndNil(ref TempObj);
				ASN1Tag = (TElASN1ConstrainedTag)TempObj;
			}

			return ResBuf;
		}

		/// <summary>
		/// Encodes SEQUENCE { algorithm identifier, BIT STRING public key }. Without an algorithm
		/// identifier it returns an empty buffer, and it needs FKeyMaterial to be set whenever the
		/// identifier is set.
		/// </summary>
		protected byte[] WriteSubjectPublicKeyInfo()
		{
			if (FAlgorithmIdentifier == null)
			{
				byte[] retResult1 = EmptyBuffer;
				return retResult1;
			}

			int PublicKeySize = 0;
			byte[] PublicKey = null;
			// RSA key material is switched to raw public key output before SavePublic, so the BIT
			// STRING gets the bare key encoding.
			if (FKeyMaterial is TElRSAKeyMaterial)
				(FKeyMaterial as TElRSAKeyMaterial).RawPublicKey = true;
			FKeyMaterial.SavePublic(ref PublicKey, 0, ref PublicKeySize);
			SetLength(ref PublicKey, PublicKeySize);
			FKeyMaterial.SavePublic(ref PublicKey, 0, ref PublicKeySize);
			SetLength(ref PublicKey, PublicKeySize);
			PublicKey = SBASN1.__Global.WriteBitString(PublicKey);

			PublicKeySize = 0;
			byte[] TempBuffer1 = null;
			FAlgorithmIdentifier.SaveToBuffer(ref TempBuffer1, ref PublicKeySize);
			SetLength(ref TempBuffer1, PublicKeySize);
			FAlgorithmIdentifier.SaveToBuffer(ref TempBuffer1, ref PublicKeySize);
			SetLength(ref TempBuffer1, PublicKeySize);
			byte[][] TempArray1 = null;
			SetLength(ref TempArray1, 2);
			TempArray1[0] = TempBuffer1;
			TempArray1[1] = PublicKey;
			return SBASN1.__Global.WriteSequence(TempArray1);
		}

		/// <summary>
		/// Each attribute becomes SEQUENCE { OID, SET of values }. The values are stored already
		/// encoded and are copied as they are. The whole list is wrapped in a [0] tag.
		/// </summary>
		protected byte[] WriteAttributes()
		{
			byte[][] Lst = null;
			SetLength(ref Lst, FAttributes.Count);
			byte[][] TmpLst = null;
			byte[][] ValuesLst = null;
			SetLength(ref ValuesLst, 1);
			SetLength(ref TmpLst, 2);
			int i;
			for (i = 0; i <= FAttributes.Count - 1; i++)
			{
				TmpLst[0] = SBASN1.__Global.WriteOID(FAttributes[i]);
				// ValuesLst is resized to each attribute's value count. An attribute with no
				// values therefore yields an empty SET.
				SetLength(ref ValuesLst, FAttributes.get_Values(i).Count);
				int j;
				for (j = 0; j <= FAttributes.get_Values(i).Count - 1; j++)
				{
					ValuesLst[j] = FAttributes.get_Values(i)[j] as byte[];
				}

				TmpLst[1] = SBASN1.__Global.WriteSet(ValuesLst);
				Lst[i] = SBASN1.__Global.WriteSequence(TmpLst);
			}

			// When any extension is marked included, one more slot is added at the end of Lst, and
			// WriteExtensions fills that last slot.
			if (FExtensions.Included != 0)
			{
				byte[][] Tmp = Lst;
				int TempLength1;
				if (Tmp != null)
					TempLength1 = Tmp.Length;
				else
				{
					TempLength1 = 0;
				}
				SetLength(ref Lst, TempLength1 + 1);
				SetLength(ref ValuesLst, 1);
				WriteExtensions(TmpLst, ValuesLst, Lst);
			}

			return SBASN1.__Global.WriteA0(Lst);
		}

		/// <summary>
		/// Signs the encoded request info with FKeyMaterial under FSignatureAlgorithmIdentifier. It
		/// throws when either is missing, when the identifier is not a signature algorithm, or when
		/// the factory cannot create a crypto object.
		/// </summary>
		protected byte[] Sign(byte[] S)
		{
			if (FSignatureAlgorithmIdentifier == null || FKeyMaterial == null)
				throw new EElCertificateRequestError("Private key is not available");

			if (!FSignatureAlgorithmIdentifier.IsSignatureAlgorithm)
				throw new EElCertificateRequestError("Invalid signature algorithm");

			TElPublicKeyCryptoFactory CryptoFactory = new TElPublicKeyCryptoFactory(null);
			TElPublicKeyCrypto Crypto;
			try
			{
				Crypto = CryptoFactory.CreateInstance(FSignatureAlgorithmIdentifier.Algorithm);
			}
			finally
			{
				object TempObj = (Object)(CryptoFactory);
				FreeAndNil(ref TempObj);
				CryptoFactory = (TElPublicKeyCryptoFactory)TempObj;
			}

			if (Crypto == null)
				throw new EElCertificateRequestError("Invalid public key algorithm");

			byte[] Signature = null;
			try
			{
				Crypto.KeyMaterial = FKeyMaterial;
				// InputIsHash is false, so the crypto object hashes S itself using the hash named
				// by the signature identifier.
				Crypto.InputIsHash = false;
				Crypto.HashAlgorithm = FSignatureAlgorithmIdentifier.SignatureHashAlgorithm;
				// For RSA signature identifiers the algorithm prefix is turned on, so the hash is
				// wrapped with its algorithm identifier before signing.
				if (FSignatureAlgorithmIdentifier is TElRSAAlgorithmIdentifier)
					(Crypto as TElRSAPublicKeyCrypto).UseAlgorithmPrefix = true;
				int Res = 0;
				// First call reports the signature length in Res; the second writes the signature
				// into the buffer sized from it.
				Crypto.SignDetached(S, 0, S != null ? S.Length : 0, ref Signature, 0, ref Res);
				SetLength(ref Signature, Res);
				Crypto.SignDetached(S, 0, S != null ? S.Length : 0, ref Signature, 0, ref Res);
				SetLength(ref Signature, Res);
			}
			finally
			{
				object TempObj = (Object)(Crypto);
				FreeAndNil(ref TempObj);
				Crypto = (TElPublicKeyCrypto)TempObj;
			}

			return Signature;
		}

		/// <summary>
		/// Scans the loaded attributes for an extensions attribute under either of the two
		/// recognised OIDs and feeds each extension to FExtensions. Only the first value of such an
		/// attribute is read, and an attribute with no values throws.
		/// </summary>
		protected void ProcessAttributes()
		{
			int i, j;
			TElASN1ConstrainedTag Tag, ExtsTag, ItemTag;
			byte[] Buffer1, ExtnID, ExtnValue;
			bool Critical;
			TElExtensionReader Reader;

			for (i = 0; i <= FAttributes.Count - 1; i++)
			{
				if (CompareContent(FAttributes[i], SB_OID_CERT_EXTENSIONS) || CompareContent(FAttributes[i], SB_OID_CERT_EXTENSIONS_MS))
				{
					Tag = new TElASN1ConstrainedTag();
					Reader = new TElExtensionReader(FExtensions, false);
					try
					{
						if (FAttributes.get_Values(i).Count == 0)
							throw new EElCertificateRequestError("Invalid PKCS10 data");
						Buffer1 = FAttributes.get_Values(i)[0] as byte[];
						// The value must decode to exactly one SEQUENCE of extension SEQUENCEs.
						// Anything else is skipped silently rather than treated as an error.
						if (Tag.LoadFromBuffer(Buffer1) && Tag.Count == 1 && Tag.GetField(0).CheckType(SB_ASN1_SEQUENCE, true))
						{
							ExtsTag = Tag.GetField(0) as TElASN1ConstrainedTag;
							for (j = 0; j <= ExtsTag.Count - 1; j++)
							{
								if (ExtsTag.GetField(j).CheckType(SB_ASN1_SEQUENCE, true))
								{
									ItemTag = ExtsTag.GetField(j) as TElASN1ConstrainedTag;
									int idx = 0;
									// Each extension is read positionally: an OID, then an
									// optional BOOLEAN, then an OCTET STRING. Entries without an
									// OID or a value are ignored.
									if (idx < ItemTag.Count && ItemTag.GetField(idx).CheckType(SB_ASN1_OBJECT, false))
									{
										ExtnID = (ItemTag.GetField(idx) as TElASN1SimpleTag).Content;
										idx++;
										if (idx < ItemTag.Count && ItemTag.GetField(idx).CheckType(SB_ASN1_BOOLEAN, false))
										{
											TElASN1SimpleTag booltag = ItemTag.GetField(idx) as TElASN1SimpleTag;
											// Critical is true only for a one-byte content equal
											// to 255. Any other encoding counts as non-critical.
											Critical = booltag.Content != null && booltag.Content.Length == 1 && booltag.Content[0] == 255;
											idx++;
										}
										else
											Critical = false;

										if (idx < ItemTag.Count && ItemTag.GetField(idx).CheckType(SB_ASN1_OCTETSTRING, false))
										{
											ExtnValue = (ItemTag.GetField(idx) as TElASN1SimpleTag).Content;
											Reader.ParseExtension(ExtnID, Critical, ExtnValue);
										}
									}
								}
							}
						}
					}
					finally
					{
						object TempObj = (Object)(Tag);
						FreeAndNil(ref TempObj);
						Tag = (TElASN1ConstrainedTag)TempObj;
						TempObj = Reader;
						FreeAndNil(ref TempObj);
						Reader = (TElExtensionReader)TempObj;
					}
				}
			}
		}

		protected int GetPublicKeySize()
		{
			if (FKeyMaterial != null)
				return FKeyMaterial.Bits;
			else
				return 0;
		}

		/// <summary>
		/// Returns the algorithm code of the signature identifier, or 65535 when none is set.
		/// </summary>
		protected int GetSignatureAlgorithm()
		{
			if (FSignatureAlgorithmIdentifier != null)
				return FSignatureAlgorithmIdentifier.Algorithm;
			else
				return 65535;
		}

		protected int GetPublicKeyAlgorithm()
		{
			if (FAlgorithmIdentifier != null)
				return FAlgorithmIdentifier.Algorithm;
			else
				return 65535;
		}

		/// <summary>
		/// Builds public key material from a loaded key blob, picked by the identifier's class:
		/// RSA, RSA-PSS and RSA-OAEP share RSA material. Any other identifier yields null, which
		/// leaves FKeyMaterial null and PublicKeySize at 0.
		/// </summary>
		protected TElPublicKeyMaterial CreateKeyMaterial(byte[] KeyBlob, TElAlgorithmIdentifier KeyAlgorithm)
		{
			TElPublicKeyMaterial Result;
			if (KeyAlgorithm is TElRSAAlgorithmIdentifier || KeyAlgorithm is TElRSAPSSAlgorithmIdentifier || KeyAlgorithm is TElRSAOAEPAlgorithmIdentifier)
			{
				Result = new TElRSAKeyMaterial();
				(Result as TElRSAKeyMaterial).RawPublicKey = true;
			}
			else if (KeyAlgorithm is TElDSAAlgorithmIdentifier)
				Result = new TElDSAKeyMaterial();
			else if (KeyAlgorithm is TElECAlgorithmIdentifier)
				Result = new TElECKeyMaterial();
			else
				Result = null;

			if (Result != null)
			{
				// Parameters are loaded before the public key, since for DSA and EC the key blob
				// is interpreted with those parameters.
				Result.LoadParameters(KeyAlgorithm);
				Result.LoadPublic(KeyBlob, 0, KeyBlob != null ? KeyBlob.Length : 0);
			}

			return Result;
		}

		/// <summary>
		/// When option bit 1 is set and key material exists, this adds a subject key identifier
		/// equal to the SHA-1 digest of the SavePublic output. It also sets flag 2 in
		/// Extensions.Included so that WriteAttributes emits it.
		/// </summary>
		protected void SetupExtensions()
		{
			if ((1 & FOptions) == 1 && FKeyMaterial is TElPublicKeyMaterial)
			{
				FExtensions.Included = (FExtensions.Included | 2);
				int PublicKeySize = 0;
				byte[] PublicKey = null;
				FKeyMaterial.SavePublic(ref PublicKey, 0, ref PublicKeySize);
				SetLength(ref PublicKey, PublicKeySize);
				FKeyMaterial.SavePublic(ref PublicKey, 0, ref PublicKeySize);
				TElHashFunction HF = new TElHashFunction(SB_ALGORITHM_DGST_SHA1, (TElCustomCryptoProvider)null);
				byte[] KeyIdentifier;
				try
				{
					HF.Update(PublicKey, 0, PublicKeySize);
					KeyIdentifier = HF.Finish();
				}
				finally
				{
					object TempObj = (Object)(HF);
					FreeAndNil(ref TempObj);
					HF = (TElHashFunction)TempObj;
				}

				FExtensions.SubjectKeyIdentifier.KeyIdentifier = KeyIdentifier;
			}
		}

		/// <summary>
		/// Used after a key import: rebuilds the public key identifier from the key material's type
		/// and parameters. The signature identifier is freed and left null, so SignatureAlgorithm
		/// reports 65535 and Sign throws until Generate sets it again.
		/// </summary>
		protected void AdjustAlgorithmValues()
		{
			if (FKeyMaterial == null)
				return;

			object TempObj = null;
			if (FAlgorithmIdentifier != null)
			{
				TempObj = FAlgorithmIdentifier;
				FreeAndNil(ref TempObj);
				FAlgorithmIdentifier = (TElAlgorithmIdentifier)TempObj;
			}
			if (FSignatureAlgorithmIdentifier != null)
			{
				TempObj = FSignatureAlgorithmIdentifier;
				FreeAndNil(ref TempObj);
				FSignatureAlgorithmIdentifier = (TElAlgorithmIdentifier)TempObj;
			}

			if (FKeyMaterial is TElRSAKeyMaterial)
				FAlgorithmIdentifier = new TElRSAAlgorithmIdentifier();
			else
				if (FKeyMaterial is TElDSAKeyMaterial)
					FAlgorithmIdentifier = new TElDSAAlgorithmIdentifier();
				else
					if (FKeyMaterial is TElECKeyMaterial)
						FAlgorithmIdentifier = new TElECAlgorithmIdentifier();
			if (FAlgorithmIdentifier != null)
				FKeyMaterial.SaveParameters(FAlgorithmIdentifier);
		}

		/// <summary>
		/// The FDisposed guard makes a second Dispose call a no-op, and the base Dispose runs once,
		/// from the finally block, even if freeing a member throws.
		/// </summary>
		protected override void Dispose(bool Disposing)
		{
			if (!FDisposed)
			{
				try
				{
					if (Disposing)
					{
						object TempObj = null;
						TempObj = (Object)(FExtensions);
						FreeAndNil(ref TempObj);
						FExtensions = (TElCertificateExtensions)TempObj;
						TempObj = (Object)(FName);
						FreeAndNil(ref TempObj);
						FName = (TElRelativeDistinguishedName)TempObj;
						TempObj = (Object)(FAttributes);
						FreeAndNil(ref TempObj);
						FAttributes = (TElPKCS7Attributes)TempObj;

						if (FKeyMaterial != null)
						{
							TempObj = (Object)(FKeyMaterial);
							FreeAndNil(ref TempObj);
							FKeyMaterial = (TElPublicKeyMaterial)TempObj;
						}

						if (FAlgorithmIdentifier != null)
						{
							TempObj = (Object)(FAlgorithmIdentifier);
							FreeAndNil(ref TempObj);
							FAlgorithmIdentifier = (TElAlgorithmIdentifier)TempObj;
						}

						if (FSignatureAlgorithmIdentifier != null)
						{
							TempObj = (Object)(FSignatureAlgorithmIdentifier);
							FreeAndNil(ref TempObj);
							FSignatureAlgorithmIdentifier = (TElAlgorithmIdentifier)TempObj;
						}

						GC.SuppressFinalize(this);
					}

					FDisposed = true;
				}
				finally
				{
					base.Dispose(Disposing);
				}
			}
		}

		public TElCertificateRequest(TSBComponentBase Owner)
		{
			FName = new TElRelativeDistinguishedName();
			FAttributes = new TElPKCS7Attributes();
			FExtensions = new TElCertificateExtensions();
			FDisposed = false;
			FKeyMaterial = null;
			FSignatureAlgorithmIdentifier = null;
			FAlgorithmIdentifier = null;
			// Default options are 4, so subject strings are re-tagged on write unless a caller
			// changes Options.
			FOptions = 4;
			FPreserveKeyMaterial = false;
		}

		public TElCertificateRequest() :
            this(null)
		{
		}

		/// <summary>
		/// Returns 0 when the file cannot be opened or read, because every exception is swallowed.
		/// Otherwise it returns what the stream overload reports.
		/// </summary>
		public static int DetectCertReqFileFormat(string FileName)
		{
			FileStream FS;
			int Result = 0;

			try
			{
				FS = new FileStream(FileName, FileMode.Open, FileAccess.Read, FileShare.Read);
				try
				{
					Result = DetectCertReqFileFormat(FS);
				}
				finally
				{
					FS.Close();
				}
			}
			catch
			{
			}
			return Result;
		}

		/// <summary>
		/// Works on an in-memory copy of the rest of the stream and restores the caller's position
		/// before parsing. It returns 1 when LoadFromStream succeeds, 2 when only the PEM loader
		/// succeeds, and 0 otherwise. Headerless base64 already parses in the first attempt, so it
		/// reports 1.
		/// </summary>
		public static int DetectCertReqFileFormat(Stream Stream)
		{
			MemoryStream Stm;
			TElCertificateRequest Req;
			int CurPos;
			int Result = 0;

			Stm = new MemoryStream();
			try
			{
				CurPos = (int)Stream.Position;
				CopyStream(Stream, Stm, Stream.Length - Stream.Position);
				Stm.Position = 0;
				Stream.Position = CurPos;
				Req = new TElCertificateRequest();
				try
				{
					try
					{
						Req.LoadFromStream(Stm, 0);
						Result = 1;
					}
					catch
					{
						Stm.Position = 0;
						try
						{
							Req.LoadFromStreamPEM(Stm, 0);
							Result = 2;
						}
						catch
						{

						}
					}

				}
				finally
				{
					object TempObj = (Object)(Req);
					FreeAndNil(ref TempObj);
					Req = (TElCertificateRequest)TempObj;
				}

			}
			finally
			{
				Stm.Close();
			}
			return Result;
		}

		/// <summary>
		/// Accepts Unicode base64, plain base64 or raw DER, decoded in that order of checks.
		/// ClearInfo runs before parsing, so a failed load leaves the object cleared, and FSource
		/// is set only when parsing succeeded.
		/// </summary>
		public void LoadFromBuffer(byte[] Buffer)
		{
			CheckLicenseKey();

			byte[] BinaryBuf = null;
			int Size;
			if (SBPEM.__Global.IsBase64UnicodeSequence(Buffer))
			{
				Size = Buffer != null ? Buffer.Length : 0;
				SetLength(ref BinaryBuf, Size);
				Base64UnicodeDecode(Buffer, ref BinaryBuf, ref Size);
				// Base64 output is never longer than its input, so the input length is a safe
				// first size, trimmed afterwards to what the decoder reports.
				SetLength(ref BinaryBuf, Size);
			}
			else
			{
				if (SBPEM.__Global.IsBase64Sequence(Buffer))
				{
					Size = Buffer != null ? Buffer.Length : 0;
					SetLength(ref BinaryBuf, Size);
					Base64Decode(Buffer, ref BinaryBuf, ref Size);
					SetLength(ref BinaryBuf, Size);
				}
				else
				{
                    BinaryBuf = Buffer;
					Size = Buffer != null ? Buffer.Length : 0;
				}

			}

			ClearInfo();
			TElASN1ConstrainedTag Root = new TElASN1ConstrainedTag();
			try
			{
				if (Root.LoadFromBuffer(BinaryBuf, 0, Size))
				{
					// The outer DER must be exactly one SEQUENCE. Trailing data after it would add
					// a second root field and fail this check.
					if (Root.Count == 1 && Root.GetField(0).CheckType(SB_ASN1_SEQUENCE, true))
						ProcessRoot(Root.GetField(0) as TElASN1ConstrainedTag, BinaryBuf);
					else
						RaiseInvalidData();
				}
				else
					RaiseInvalidData();
			}
			finally
			{
				object TempObj = (Object)(Root);
				FreeAndNil(ref TempObj);
				Root = (TElASN1ConstrainedTag)TempObj;
			}

			FSource = CloneBuffer(BinaryBuf);
		}

		/// <summary>
		/// The first decode only sizes the output. The second fills it, and any nonzero result
		/// throws before the binary is handed to LoadFromBuffer.
		/// </summary>
		public void LoadFromBufferPEM(byte[] Buffer)
		{
			Byte[] BinaryBuf = null;
			int BinarySize = 0;
			string Header = null;
			SBPEM.__Global.Decode(Buffer, ref BinaryBuf, "", ref BinarySize, ref Header);
			SetLength(ref BinaryBuf, BinarySize);
			int Res = SBPEM.__Global.Decode(Buffer, ref BinaryBuf, "", ref BinarySize, ref Header);
			if (Res != 0)
				throw new EElCertificateRequestError("Invalid PEM data");

			LoadFromBuffer(BinaryBuf);
		}

		/// <summary>
		/// A Count of 0 means read from the current position to the end of the stream.
		/// </summary>
		public void LoadFromStream(Stream Stream, int Count = 0)
		{
			if (Count == 0)
				Count = (int)(Stream.Length - Stream.Position);
			byte[] Buffer = null;
			SetLength(ref Buffer, Count);
			Stream.Read(Buffer, 0, Buffer != null ? Buffer.Length : 0);

			LoadFromBuffer(Buffer);
		}

		public void LoadFromStreamPEM(Stream Stream, int Count = 0)
		{
			if (Count == 0)
				Count = (int)(Stream.Length - Stream.Position);
			byte[] Buffer = null;
			SetLength(ref Buffer, Count);
			Stream.Read(Buffer, 0, Buffer != null ? Buffer.Length : 0);

			LoadFromBufferPEM(Buffer);
		}

		/// <summary>
		/// Creates or reuses the key and signs a new request. Values 0 and 11 select RSA material,
		/// 4 selects DSA and 21 selects EC; anything else throws. With PreserveKeyMaterial set, the
		/// current key must already hold a secret part of the matching type.
		/// </summary>
		public void Generate(int PublicKeyAlgorithm, int Bits, int SignatureAlgorithm)
		{
			CheckLicenseKey();

			object TempObj = null;

			if (FSignatureAlgorithmIdentifier != null)
			{
				TempObj = (Object)(FSignatureAlgorithmIdentifier);
				FreeAndNil(ref TempObj);
				FSignatureAlgorithmIdentifier = (TElAlgorithmIdentifier)TempObj;
			}
			if (FAlgorithmIdentifier != null)
			{
				TempObj = (Object)(FAlgorithmIdentifier);
				FreeAndNil(ref TempObj);
				FAlgorithmIdentifier = (TElAlgorithmIdentifier)TempObj;
			}

			FSignatureAlgorithmIdentifier = TElAlgorithmIdentifier.CreateByAlgorithm(SignatureAlgorithm);
			FAlgorithmIdentifier = TElAlgorithmIdentifier.CreateByAlgorithm(PublicKeyAlgorithm);

			if (!FPreserveKeyMaterial)
			{
				if (FKeyMaterial != null)
				{
					TempObj = (Object)(FKeyMaterial);
					FreeAndNil(ref TempObj);
					FKeyMaterial = (TElPublicKeyMaterial)TempObj;
				}

				if (PublicKeyAlgorithm == 0 || PublicKeyAlgorithm == 11)
					FKeyMaterial = new TElRSAKeyMaterial();
				else if (PublicKeyAlgorithm == 4)
					FKeyMaterial = new TElDSAKeyMaterial();
				else if (PublicKeyAlgorithm == 21)
				{
					FKeyMaterial = new TElECKeyMaterial();
					// EC curves are chosen by size thresholds. For example Bits = 256 selects the
					// 256-bit curve, Bits = 300 falls through to the 384-bit curve, and anything
					// above 384 gets the 521-bit curve.
					if (Bits <= 192)
						(FKeyMaterial as TElECKeyMaterial).CurveOID = SB_OID_EC_SECP192R1;
					else
						if (Bits <= 224)
							(FKeyMaterial as TElECKeyMaterial).CurveOID = SB_OID_EC_SECP224R1;
						else
							if (Bits <= 256)
								(FKeyMaterial as TElECKeyMaterial).CurveOID = SB_OID_EC_SECP256R1;
							else
								if (Bits <= 384)
									(FKeyMaterial as TElECKeyMaterial).CurveOID = SB_OID_EC_SECP384R1;
								else
									(FKeyMaterial as TElECKeyMaterial).CurveOID = SB_OID_EC_SECP521R1;
				}
				else
					throw new EElCertificateRequestError("Invalid public key algorithm");

				FKeyMaterial.Generate(Bits);
			}
			else
			{
				if (FKeyMaterial == null)
					throw new EElCertificateRequestError("Private key is not available");

				if (FKeyMaterial is TElPublicKeyMaterial && !FKeyMaterial.SecretKey)
					throw new EElCertificateRequestError("Private key is not available");

				if ((PublicKeyAlgorithm == 0 || PublicKeyAlgorithm == 11) &&
					!(FKeyMaterial is TElRSAKeyMaterial))
					throw new EElCertificateRequestError("Invalid public key algorithm");

				if (PublicKeyAlgorithm == 4 &&
					!(FKeyMaterial is TElDSAKeyMaterial))
					throw new EElCertificateRequestError("Invalid public key algorithm");

				if (PublicKeyAlgorithm == 21 &&
					!(FKeyMaterial is TElECKeyMaterial))
					throw new EElCertificateRequestError("Invalid public key algorithm");
			}

			// The key's parameters are written into the public key identifier, so the encoded
			// SubjectPublicKeyInfo carries the curve or domain parameters.
			FKeyMaterial.SaveParameters(FAlgorithmIdentifier);

			SetupExtensions();
			byte[] Res = WriteCertificateRequest();
			SetLength(ref FSource, Res != null ? Res.Length : 0);
			Move(Res, 0, FSource, 0, FSource != null ? FSource.Length : 0);

			// Re-parsing the written bytes replaces FKeyMaterial with public-only material built
			// from the request. A clone is taken first so that the key holding the secret part can
			// be put back afterwards.
			TElPublicKeyMaterial KeyCopy = FKeyMaterial.Clone() as TElPublicKeyMaterial;
			// Re-loading fills FTBS, FSignature, the version and the attributes from the exact
			// bytes just produced, so the object looks as if that request had been loaded.
			LoadFromBuffer(Res);
			if (FKeyMaterial != null)
			{
				TempObj = (Object)(FKeyMaterial);
				FreeAndNil(ref TempObj);
				FKeyMaterial = (TElPublicKeyMaterial)TempObj;
			}

			FKeyMaterial = KeyCopy;
		}

        public void SaveToStream(Stream Stream)
		{
			byte[] BinaryBuf;
			SaveToBuffer(out BinaryBuf);

			Stream.Write(BinaryBuf, 0, BinaryBuf != null ? BinaryBuf.Length : 0);
		}

		public void SaveKeyToStream(Stream Stream)
		{
			byte[] KeyBuf;
			GetPrivateKey(out KeyBuf);

			Stream.Write(KeyBuf, 0, KeyBuf != null ? KeyBuf.Length : 0);
		}

		public bool SaveToBuffer(out byte[] Buffer)
		{
			int Size = -1;
			Buffer = null;
			return SaveToBuffer(ref Buffer, ref Size);
		}

		/// <summary>
		/// Size -1 means allocate the buffer here. Otherwise Size is the capacity of the caller's
		/// buffer: if FSource is larger, Size is set to the needed length and false is returned.
		/// For example, a 300-byte request with Size 100 yields Size 300 and false.
		/// </summary>
		public bool SaveToBuffer(ref byte[] Buffer, ref int Size)
		{
			CheckLicenseKey();

			if (Size < (FSource != null ? FSource.Length : 0) && Size != -1)
			{
				Size = FSource != null ? FSource.Length : 0;
				return false;
			}

			if (Size == -1)
			{
				Size = FSource != null ? FSource.Length : 0;
				SetLength(ref Buffer, Size);
			}
			else
			{
				Size = FSource != null ? FSource.Length : 0;
			}

			Move(FSource, 0, Buffer, 0, Size);
			return true;
		}

		/// <summary>
		/// Two-pass wrapper: the first call computes the PEM length, and the second encodes into a
		/// buffer of exactly that size.
		/// </summary>
		public bool SaveToBufferPEM(out byte[] Buffer)
		{
			int Size = -1;
			Buffer = null;
			bool Result = SaveToBufferPEM(ref Buffer, ref Size);
			if (!Result)
				return Result;
			SetLength(ref Buffer, Size);
			Result = SaveToBufferPEM(ref Buffer, ref Size);
			SetLength(ref Buffer, Size);
			return Result;
		}

        /// <summary>
        /// Always re-reads the whole DER from FSource and wraps it under a fixed PEM header without
        /// encryption.
        /// </summary>
        public bool SaveToBufferPEM(ref byte[] Buffer, ref int Size)
		{
			byte[] BinaryBuf;
			SaveToBuffer(out BinaryBuf);

			return SBPEM.__Global.Encode(BinaryBuf, ref Buffer, ref Size, "NEW CERTIFICATE REQUEST", false, "");
		}

		public void SaveToStreamPEM(Stream Stream)
		{
            Byte[] Buffer = null;
            int Size = 0;
            
			SaveToBufferPEM(ref Buffer, ref Size);
            SetLength(ref Buffer, Size);
            SaveToBufferPEM(ref Buffer, ref Size);

			Stream.Write(Buffer, 0, Size);
		}

		public void SaveKeyToStreamPEM(Stream Stream, string Passphrase)
		{
            Byte[] Buffer = null;
            int Size = 0;
            
			SaveKeyToBufferPEM(ref Buffer, ref Size, Passphrase);
            SetLength(ref Buffer, Size);
            SaveKeyToBufferPEM(ref Buffer, ref Size, Passphrase);

			Stream.Write(Buffer, 0, Size);
		}

		public bool SaveKeyToBufferPEM(out byte[] Buffer, string Passphrase)
		{
			Buffer = null;
			SetLength(ref Buffer, 0);
			int Size = 0;
			SaveKeyToBufferPEM(ref Buffer, ref Size, Passphrase);
			SetLength(ref Buffer, Size);

			bool Result = SaveKeyToBufferPEM(ref Buffer, ref Size, Passphrase);
			SetLength(ref Buffer, Size);
			return Result;
		}

		/// <summary>
		/// Returns false when there is no secret key to export. The PEM header is picked from the
		/// key material's type, and encryption is requested only when the passphrase is non-empty.
		/// </summary>
		public bool SaveKeyToBufferPEM(ref byte[] Buffer, ref int Size, string Passphrase)
		{
			bool Result = false;

			byte[] KeyBuf = null;
			int KeySize = 0;
			SaveKeyToBuffer(ref KeyBuf, ref KeySize);
			if (KeySize == 0)
				return Result;
			SetLength(ref KeyBuf, KeySize);
			SaveKeyToBuffer(ref KeyBuf, ref KeySize);
			SetLength(ref KeyBuf, KeySize);

			string hdr;
			if (FKeyMaterial is TElRSAKeyMaterial)
				hdr = "RSA PRIVATE KEY";
			else if (FKeyMaterial is TElDSAKeyMaterial)
				hdr = "DSA PRIVATE KEY";
			else if (FKeyMaterial is TElECKeyMaterial)
				hdr = "EC PRIVATE KEY";
			else
				hdr = "PRIVATE KEY";

			bool enc = Passphrase != null && Passphrase.Length > 0;

			return SBPEM.__Global.Encode(KeyBuf, ref Buffer, ref Size, hdr, enc, Passphrase);
		}

		public int SaveKeyToBufferPVK(out byte[] Buffer, string Password, bool UseStrongEncryption = true)
		{
			int Size = 0;
			Buffer = null;
			SaveKeyToBufferPVK(ref Buffer, ref Size, Password, UseStrongEncryption);
			SetLength(ref Buffer, Size);

			int Result = SaveKeyToBufferPVK(ref Buffer, ref Size, Password, UseStrongEncryption);
			SetLength(ref Buffer, Size);
			return Result;
		}

		/// <summary>
		/// Writes a header, then a 16-byte salt when a password is given, then the key blob. Only
		/// keys with algorithm code 0 or 4 are accepted. When the caller's Size is too small, Size
		/// is set to the full length needed and 20487 is returned.
		/// </summary>
		public unsafe int SaveKeyToBufferPVK(ref byte[] Buffer, ref int Size, string Password, bool UseStrongEncryption = true)
		{
			byte KeyType;
			byte[] Key = null, BlobBuffer = null;
			byte[] Salt = null;
			byte[] DerivedKey;
			byte[] MSBlob;
			uint pvkmagic = 0xB0B5F11E;
			TPVKHeader hdr = new TPVKHeader();

			int KeySize = 0;
			SaveKeyToBuffer(ref Key, ref KeySize);
			if (KeySize == 0)
				return 20483;
			SetLength(ref Key, KeySize);
			if (!SaveKeyToBuffer(ref Key, ref KeySize))
				return 20483;
			SetLength(ref Key, KeySize);

			if (PublicKeyAlgorithm == 0)
				KeyType = 1;
			else
				if (PublicKeyAlgorithm == 4)
					KeyType = 2;
				else
					return 20484;

			MSBlob = null;
			int MSBlobSize = 0;

			SBMSKeyBlob.__Global.WriteMSKeyBlob(Key, ref MSBlob, ref MSBlobSize, KeyType);
			if (MSBlobSize <= 0)
				return 20485;
			SetLength(ref MSBlob, MSBlobSize);
			if (!SBMSKeyBlob.__Global.WriteMSKeyBlob(Key, ref MSBlob, ref MSBlobSize, KeyType))
				return 20485;

			// The first 8 bytes of the key blob stay unencrypted, so a blob shorter than that is
			// rejected.
			if (MSBlobSize < 8)
				return 20486;

			if (Password != null && Password.Length > 0)
			{
				if (Size < MSBlobSize + 16 + sizeof(TPVKHeader))
				{
					Size = MSBlobSize + 16 + sizeof(TPVKHeader);
					return 20487;
				}
				Salt = PVK_GenerateSalt();
				DerivedKey = SBX509.__Global.PVK_DeriveKey(BytesOfString(Password), Salt, !UseStrongEncryption);
				// Only the part after those 8 bytes is encrypted with the derived key, then copied
				// back in place into the blob.
				SetLength(ref BlobBuffer, MSBlobSize - 8);
				
				Move(MSBlob, 8, BlobBuffer, 0, BlobBuffer != null ? BlobBuffer.Length : 0);
				PVK_DoEncryption(DerivedKey, ref BlobBuffer);
				Move(BlobBuffer, 0, MSBlob, 8, MSBlobSize - 8);

				hdr.encrypted = 1;
				hdr.saltlen = 16;
			}
			else
			{
				if (Size < MSBlobSize + sizeof(TPVKHeader))
				{
					Size = MSBlobSize + sizeof(TPVKHeader);
					return 20487;
				}

				hdr.encrypted = 0;
				hdr.saltlen = 0;
			}

			hdr.magic = pvkmagic;
			hdr.reserved = 0;
			if (KeyType == 1)
				hdr.keytype = 1;
			else
				hdr.keytype = 2;
			hdr.keylen = (uint)MSBlobSize;
			Move(StructureToByteArray(hdr), 0, Buffer, 0, sizeof(TPVKHeader));
			Move(Salt, 0, Buffer, sizeof(TPVKHeader), (int)hdr.saltlen);
			Move(MSBlob, 0, Buffer, sizeof(TPVKHeader) + (int)hdr.saltlen, MSBlobSize);
			// Total length is the header size plus saltlen (16 or 0) plus the blob length.
			Size = sizeof(TPVKHeader) + (int)hdr.saltlen + MSBlobSize;
			return 0;
		}

		public int SaveKeyToStreamPVK(Stream Stream, string Password, bool UseStrongEncryption = true)
		{
			byte[] Buffer = null;
			int BufSize = 0;
			// First call with Size 0 only reports the needed length via the 20487 path; the second
			// call writes into the buffer sized from it.
			SaveKeyToBufferPVK(ref Buffer, ref BufSize, Password, UseStrongEncryption);
			SetLength(ref Buffer, BufSize);

			int Result = SaveKeyToBufferPVK(ref Buffer, ref BufSize, Password, UseStrongEncryption);
			if (Result == 0)
				Stream.Write(Buffer, 0, BufSize);
			return Result;
		}

		/// <summary>
		/// Parses a key with an empty passphrase. On any parse error it returns 20485 and keeps the
		/// current key. On success it replaces the key and rebuilds the algorithm identifiers.
		/// </summary>
		public int LoadKeyFromBuffer(byte[] Buffer, int StartIndex, int Size)
		{
			TElPublicKeyMaterial TempKey;
			try
			{
				TElPublicKeyCryptoFactory TempCryptoFactory = new TElPublicKeyCryptoFactory(null);
				try
				{
					TempKey = TempCryptoFactory.CreateKeyInstance(Buffer, StartIndex, Size, "");
				}
				finally
				{
					object TempObj = TempCryptoFactory;
					FreeAndNil(ref TempObj);
					TempCryptoFactory = (TElPublicKeyCryptoFactory)TempObj;
				}

			}
			catch
			{
				return 20485;
			}

			if (FKeyMaterial != null)
			{
				object TempObj = (Object)(FKeyMaterial);
				FreeAndNil(ref TempObj);
				FKeyMaterial = (TElPublicKeyMaterial)TempObj;
			}

			FKeyMaterial = TempKey;
			AdjustAlgorithmValues();

			return 0;
		}

		public int LoadKeyFromBufferPEM(byte[] Buffer, int StartIndex, int Size, string Passphrase)
		{
			TElPublicKeyMaterial TempKey;
			try
			{
				TElPublicKeyCryptoFactory TempCryptoFactory = new TElPublicKeyCryptoFactory(null);
				try
				{
					TempKey = TempCryptoFactory.CreateKeyInstance(Buffer, StartIndex, Size, Passphrase);
				}
				finally
				{
					object TempObj = TempCryptoFactory;
					FreeAndNil(ref TempObj);
					TempCryptoFactory = (TElPublicKeyCryptoFactory)TempObj;
				}

			}
			catch
			{
				return 20485;
			}

			if (FKeyMaterial != null)
			{
				object TempObj = (Object)(FKeyMaterial);
				FreeAndNil(ref TempObj);
				FKeyMaterial = (TElPublicKeyMaterial)TempObj;
			}

			FKeyMaterial = TempKey;
			AdjustAlgorithmValues();

			return 0;
		}

		/// <summary>
		/// Count 0 reads to the end of the stream. A larger Count is clamped to the bytes that
		/// remain.
		/// </summary>
		public int LoadKeyFromStream(Stream Stream, int Count = 0)
		{
			if (Count == 0)
				Count = (int)(Stream.Length - Stream.Position);
			else
				Count = (int)Min(Count, Stream.Length - Stream.Position);
			byte[] Buffer = null;
			SetLength(ref Buffer, Count);
			Stream.Read(Buffer, 0, Buffer != null ? Buffer.Length : 0);

			return LoadKeyFromBuffer(Buffer, 0, Buffer != null ? Buffer.Length : 0);
		}

		public int LoadKeyFromStreamPEM(Stream Stream, string Passphrase, int Count = 0)
		{
			if (Count == 0)
				Count = (int)(Stream.Length - Stream.Position);
			else
				Count = (int)Min(Count, Stream.Length - Stream.Position);
			byte[] Buffer = null;
			SetLength(ref Buffer, Count);
			Stream.Read(Buffer, 0, Buffer != null ? Buffer.Length : 0);

			return LoadKeyFromBufferPEM(Buffer, 0, Buffer != null ? Buffer.Length : 0, Passphrase);
		}

		public bool ValidateSignature()
		{
			CheckLicenseKey();
			return CheckSignature();
		}

		/// <summary>
		/// Hashes FTBS with a hash chosen by the signature identifier's class. DSA always uses
		/// SHA-1, and the recommended-ECDSA code uses the EC key's own recommended hash. It returns
		/// false for an unsupported hash or when no crypto object is available.
		/// </summary>
		protected bool CheckSignature()
		{
			if (FSignatureAlgorithmIdentifier == null)
				return false;

			int HashAlgorithm;
			if (FSignatureAlgorithmIdentifier is TElRSAAlgorithmIdentifier)
				HashAlgorithm = (FSignatureAlgorithmIdentifier as TElRSAAlgorithmIdentifier).HashAlgorithm;
			else
				if (FSignatureAlgorithmIdentifier is TElRSAPSSAlgorithmIdentifier)
					HashAlgorithm = (FSignatureAlgorithmIdentifier as TElRSAPSSAlgorithmIdentifier).HashAlgorithm;
				else
					if (FSignatureAlgorithmIdentifier is TElDSAAlgorithmIdentifier)
						HashAlgorithm = SB_ALGORITHM_DGST_SHA1;
					else
						if (FSignatureAlgorithmIdentifier is TElECDSAAlgorithmIdentifier)
							if (FSignatureAlgorithmIdentifier.Algorithm == SB_CERT_ALGORITHM_RECOMMENDED_ECDSA)
								HashAlgorithm = (FKeyMaterial as TElECKeyMaterial).RecommendedHashAlgorithm;
							else
								HashAlgorithm = (FSignatureAlgorithmIdentifier as TElECDSAAlgorithmIdentifier).HashAlgorithm;
						else
							HashAlgorithm = SB_ALGORITHM_UNKNOWN;

			if (!TElHashFunction.IsAlgorithmSupported(HashAlgorithm, (TElCustomCryptoProvider)null))
				return false;

			TElHashFunction HF = new TElHashFunction(HashAlgorithm, (TElCustomCryptoProvider)null);
			byte[] Hash;
			try
			{
				HF.Update(FTBS, 0, FTBS != null ? FTBS.Length : 0);
				Hash = HF.Finish();
			}
			finally
			{
				object TempObj = (Object)(HF);
				FreeAndNil(ref TempObj);
				HF = (TElHashFunction)TempObj;
			}

			TElPublicKeyCryptoFactory CryptoFactory = new TElPublicKeyCryptoFactory(null);
			TElPublicKeyCrypto Crypto;
			try
			{
				Crypto = CryptoFactory.CreateInstance(FSignatureAlgorithmIdentifier.Algorithm);
			}
			finally
			{
				object TempObj = (Object)(CryptoFactory);
				FreeAndNil(ref TempObj);
				CryptoFactory = (TElPublicKeyCryptoFactory)TempObj;
			}

			bool Result;
			try
			{
				if (Crypto != null)
				{
					// InputIsHash is true here, unlike in Sign, because the hash over FTBS is
					// already computed above.
					Crypto.InputIsHash = true;
					if (Crypto is TElRSAPublicKeyCrypto)
						(Crypto as TElRSAPublicKeyCrypto).UseAlgorithmPrefix = true;
					Crypto.KeyMaterial = FKeyMaterial;
					// For RSA-PSS the signature identifier's parameters are loaded into the key
					// material before verifying.
					if (FSignatureAlgorithmIdentifier is TElRSAPSSAlgorithmIdentifier)
						FKeyMaterial.LoadParameters(FSignatureAlgorithmIdentifier);
					Result = Crypto.VerifyDetached(Hash, 0, Hash != null ? Hash.Length : 0, FSignature, 0, FSignature != null ? FSignature.Length : 0) == TSBPublicKeyVerificationResult.pkvrSuccess;
				}
				else
				{
					Result = false;
				}
			}
			finally
			{
				object TempObj = (Object)(Crypto);
				FreeAndNil(ref TempObj);
				Crypto = (TElPublicKeyCrypto)TempObj;
			}

			return Result;
		}

		/// <summary>
		/// Follows the size protocol: when either caller buffer size is smaller than the key part,
		/// both sizes are set to the needed lengths and false is returned without copying. It
		/// returns false for non-RSA keys.
		/// </summary>
		public bool GetRSAParams(ref byte[] PublicModulus, ref int PublicModulusSize,
		ref byte[] PublicExponent, ref int PublicExponentSize)
		{
			if (FKeyMaterial is TElRSAKeyMaterial)
			{
				TElRSAKeyMaterial RSAKeyMaterial = FKeyMaterial as TElRSAKeyMaterial;
				if ((RSAKeyMaterial.PublicModulus != null ? RSAKeyMaterial.PublicModulus.Length : 0) > PublicModulusSize || (RSAKeyMaterial.PublicExponent != null ? RSAKeyMaterial.PublicExponent.Length : 0) > PublicExponentSize)
				{
					PublicModulusSize = RSAKeyMaterial.PublicModulus != null ? RSAKeyMaterial.PublicModulus.Length : 0;
					PublicExponentSize = RSAKeyMaterial.PublicExponent != null ? RSAKeyMaterial.PublicExponent.Length : 0;
					return false;
				}
				else
				{
					PublicModulusSize = RSAKeyMaterial.PublicModulus != null ? RSAKeyMaterial.PublicModulus.Length : 0;
					PublicExponentSize = RSAKeyMaterial.PublicExponent != null ? RSAKeyMaterial.PublicExponent.Length : 0;
					Move(RSAKeyMaterial.PublicModulus, 0, PublicModulus, 0, PublicModulusSize);
					Move(RSAKeyMaterial.PublicExponent, 0, PublicExponent, 0, PublicExponentSize);
					return true;
				}
			}
			else
				return false;
		}

        public bool GetDSAParams(ref byte[] P, ref int PSize,
		ref byte[] Q, ref int QSize, ref byte[] G, ref int GSize,
		ref byte[] Y, ref int YSize)
		{
			if (FKeyMaterial is TElDSAKeyMaterial)
			{
				TElDSAKeyMaterial DSAKeyMaterial = FKeyMaterial as TElDSAKeyMaterial;
				bool Result;
				try
				{
					// The result is true only when the caller passed a nonzero PSize and the
					// export did not throw; ExportPublicKey updates the size arguments.
					Result = PSize != 0;
					DSAKeyMaterial.ExportPublicKey(ref P, 0, ref PSize, ref Q, 0, ref QSize, ref G, 0, ref GSize, ref Y, 0, ref YSize);
				}
				catch
				{
					Result = false;
				}
				return Result;
			}
			else
				return false;
		}

		public bool SaveKeyToBuffer(out byte[] Buffer)
		{
			return GetPrivateKey(out Buffer);
		}

		public bool SaveKeyToBuffer(ref byte[] Buffer, ref int Size)
		{
			return GetPrivateKey(ref Buffer, ref Size);
		}

		public bool GetPrivateKey(out byte[] Buffer)
		{
			int Size = -1;
			Buffer = null;
			return GetPrivateKey(ref Buffer, ref Size);
		}

		/// <summary>
		/// Size -1 means size and allocate here in two passes. Otherwise the caller's buffer is
		/// filled and the result is true only if the Size passed in was positive. Without a secret
		/// key, or when export throws, the result is false.
		/// </summary>
		public bool GetPrivateKey(ref byte[] Buffer, ref int Size)
		{
			bool Result = false;
			if (FKeyMaterial != null && FKeyMaterial.SecretKey)
			{
				try
				{
					if (Size != -1)
					{
						if (Size > 0)
							Result = true;
						else
							Result = false;
						FKeyMaterial.SaveSecret(ref Buffer, 0, ref Size);
					}
					else
					{
						Size = 0;
						FKeyMaterial.SaveSecret(ref Buffer, 0, ref Size);
						SetLength(ref Buffer, Size);
						FKeyMaterial.SaveSecret(ref Buffer, 0, ref Size);
						SetLength(ref Buffer, Size);
						Result = true;
					}
				}
				catch
				{
					Result = false;
				}
			}
			else
				Result = false;

			return Result;
		}

		/// <summary>
		/// Returns the live name object, so edits to it are encoded by the next Generate.
		/// </summary>
		public TElRelativeDistinguishedName Subject
		{
			get
			{
				return FName;
			}
		}

		public TElPKCS7Attributes Attributes
		{
			get
			{
				return FAttributes;
			}
		}

		public int Version
		{
			get
			{
				return FVersion;
			}
			set
			{
				FVersion = value;
			}
		}

		public int PublicKeyAlgorithm
		{
			get
			{
				return GetPublicKeyAlgorithm();
			}
		}

		public int SignatureAlgorithm
		{
			get
			{
				return GetSignatureAlgorithm();
			}
		}

		public TElCertificateExtensions Extensions
		{
			get
			{
				return FExtensions;
			}
		}

		public int PublicKeySize
		{
			get
			{
				return GetPublicKeySize();
			}
		}

		/// <summary>
		/// See FOptions for the meaning of bits 1, 2 and 4.
		/// </summary>
		public short Options
		{
			get
			{
				return FOptions;
			}
			set
			{
				FOptions = value;
			}
		}

		public bool PreserveKeyMaterial
		{
			get
			{
				return FPreserveKeyMaterial;
			}
			set
			{
				FPreserveKeyMaterial = value;
			}
		}

		/// <summary>
		/// Returns the live key object rather than a copy; a later load or Generate frees and
		/// replaces it.
		/// </summary>
		public TElPublicKeyMaterial KeyMaterial
		{
			get
			{
				return FKeyMaterial;
			}
		}

		private void RaiseInvalidData()
		{
			throw new EElCertificateRequestError("Invalid PKCS10 data");
		}

		/// <summary>
		/// Validates SEQUENCE { info, algorithm, BIT STRING } and the info's own version, name and
		/// key fields, with an optional [0] attributes element as fourth item. Each shape mismatch
		/// throws through RaiseInvalidData.
		/// </summary>
		private void ProcessRoot(TElASN1ConstrainedTag Root, byte[] BinaryBuf)
		{
			if (!Root.CheckType(SB_ASN1_SEQUENCE, true) || Root.Count != 3)
			{
				RaiseInvalidData();
			}

			if (!Root.GetField(0).CheckType(SB_ASN1_SEQUENCE, true))
			{
				RaiseInvalidData();
			}

			TElASN1ConstrainedTag CRI = Root.GetField(0) as TElASN1ConstrainedTag;
			if (CRI.Count < 3 || !CRI.GetField(0).CheckType(SB_ASN1_INTEGER, false) ||
				!CRI.GetField(1).CheckType(SB_ASN1_SEQUENCE, true) ||
				!CRI.GetField(2).CheckType(SB_ASN1_SEQUENCE, true))
			{
				RaiseInvalidData();
			}

			if ((CRI.Count == 4 && !CRI.GetField(3).CheckType(SB_ASN1_A0, true))
				|| (CRI.Count > 4))
			{
				RaiseInvalidData();
			}

			TElASN1ConstrainedTag Tmp;
			// The version is taken from the first content byte only.
			byte[] TmpBuffer = (CRI.GetField(0) as TElASN1SimpleTag).Content;
			if ((TmpBuffer != null ? TmpBuffer.Length : 0) > 0)
				FVersion = (int)TmpBuffer[0];
			else
				FVersion = 0;
			FName.LoadFromTag(CRI.GetField(1) as TElASN1ConstrainedTag, false);
			Tmp = CRI.GetField(2) as TElASN1ConstrainedTag;
			if (Tmp.Count != 2)
				RaiseInvalidData();
			if (!Tmp.GetField(0).CheckType(SB_ASN1_SEQUENCE, true))
				RaiseInvalidData();
			if (!Tmp.GetField(1).CheckType(SB_ASN1_BITSTRING, false))
				RaiseInvalidData();
			TmpBuffer = (Tmp.GetField(1) as TElASN1SimpleTag).Content;
			// A leading zero byte, the BIT STRING unused-bits count, is stripped so that only the
			// key bytes remain.
			if ((TmpBuffer != null ? TmpBuffer.Length : 0) > 0 && TmpBuffer[0] == 0)
				TmpBuffer = CloneBuffer(TmpBuffer, 1, (TmpBuffer != null ? TmpBuffer.Length : 0) - 1);

			object TempObj = null;
			if (FAlgorithmIdentifier != null)
			{
				TempObj = (Object)(FAlgorithmIdentifier);
				FreeAndNil(ref TempObj);
				FAlgorithmIdentifier = (TElAlgorithmIdentifier)TempObj;
			}
			FAlgorithmIdentifier = TElAlgorithmIdentifier.CreateFromTag(Tmp.GetField(0) as TElASN1ConstrainedTag);

			if (FKeyMaterial != null)
			{
				TempObj = (Object)(FKeyMaterial);
				FreeAndNil(ref TempObj);
				FKeyMaterial = (TElPublicKeyMaterial)TempObj;
			}

			FKeyMaterial = CreateKeyMaterial(TmpBuffer, FAlgorithmIdentifier);
			FPublicKey = TmpBuffer;

			if (CRI.Count == 4)
			{
				SBPKCS7.__Global.ProcessAttributes(CRI.GetField(3), FAttributes);
				ProcessAttributes();
			}



			// The signed bytes are copied from the original buffer by tag offset and size rather
			// than re-encoded, so verification uses exactly what was received.
			SetLength(ref FTBS, (int)Root.GetField(0).TagSize);
			Move(BinaryBuf, (int)Root.GetField(0).TagOffset, FTBS, 0, FTBS != null ? FTBS.Length : 0);

			if (!Root.GetField(1).CheckType(SB_ASN1_SEQUENCE, true))
			{
				RaiseInvalidData();
			}

			if (FSignatureAlgorithmIdentifier != null)
			{
				TempObj = (Object)(FSignatureAlgorithmIdentifier);
				FreeAndNil(ref TempObj);
				FSignatureAlgorithmIdentifier = (TElAlgorithmIdentifier)TempObj;
			}
			FSignatureAlgorithmIdentifier = TElAlgorithmIdentifier.CreateFromTag(Root.GetField(1) as TElASN1ConstrainedTag);

			if (!Root.GetField(2).CheckType(SB_ASN1_BITSTRING, false))
			{
				RaiseInvalidData();
			}

			TmpBuffer = (Root.GetField(2) as TElASN1SimpleTag).Content;
			if ((TmpBuffer != null ? TmpBuffer.Length : 0) > 0 && TmpBuffer[0] == 0)
				TmpBuffer = CloneBuffer(TmpBuffer, 1, (TmpBuffer != null ? TmpBuffer.Length : 0) - 1);
			FSignature = TmpBuffer;
		}

		/// <summary>
		/// Builds the extensions attribute as SEQUENCE { OID, SET { extensions } } and stores it in
		/// the last slot of Lst. Option bit 2 selects which of the two OIDs is used.
		/// </summary>
		private void WriteExtensions(byte[][] TmpLst, byte[][] SetLst, byte[][] Lst)
		{
			TElExtensionWriter Writer;

			Writer = new TElExtensionWriter(FExtensions, false);
			try
			{
				if ((2 & Options) == 2)
					TmpLst[0] = SBASN1.__Global.WriteOID(SB_OID_CERT_EXTENSIONS_MS);
				else
					TmpLst[0] = SBASN1.__Global.WriteOID(SB_OID_CERT_EXTENSIONS);
				SetLst[0] = Writer.WriteExtensions();
				TmpLst[1] = SBASN1.__Global.WriteSet(SetLst);
				Lst[(Lst != null ? Lst.Length : 0) - 1] = SBASN1.__Global.WriteSequence(TmpLst);
			}
			finally
			{
				object TempObj = Writer;
				FreeAndNil(ref TempObj);
				Writer = (TElExtensionWriter)TempObj;
			}
		}

		/// <summary>
		/// Returns 16 random bytes, matching the saltlen written into the header.
		/// </summary>
		private byte[] PVK_GenerateSalt()
		{
			byte[] Result = null;
			SetLength(ref Result, 16);
            SBRndGenerate(ref Result, (Result != null ? Result.Length : 0));
			return Result;
		}

		/// <summary>
		/// Encrypts Buffer in place with RC4: the output goes to a temporary array that is then
		/// copied back over the input.
		/// </summary>
		private void PVK_DoEncryption(byte[] Key, ref byte[] Buffer)
		{
			TRC4Context Context = default(TRC4Context);
			SBRC4.__Global.Initialize(ref Context, Key);
			byte[] TempBuf = null;
			SBRC4.__Global.Encrypt(ref Context, Buffer, ref TempBuf, (uint)(Buffer != null ? Buffer.Length : 0));
			Move(TempBuf, 0, Buffer, 0, Buffer != null ? Buffer.Length : 0);
		}
	}
}
