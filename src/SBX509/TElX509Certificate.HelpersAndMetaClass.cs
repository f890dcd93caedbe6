/*
 * Parses the to-be-signed part of an X.509 certificate from an ASN.1 tree into the certificate's
 * fields, and provides private helpers for finishing asynchronous key generation, deriving a key
 * from a password with an iterated HMAC, RC4 and Triple-DES decryption. ReadTBSCertificate walks
 * the children of one constrained tag in a fixed order with a single cursor, throwing
 * EElCertificateError on any missing or mistyped field, and passes each extension to a
 * TElExtensionReader that fills FCertificateExtensions. DeriveKeyPBKDF2 gets every HMAC round from
 * ComputeHMAC. The nested MetaClass is a singleton that detects key and certificate file formats:
 * it tries each loader in turn on an in-memory copy of the input and returns a small code for the
 * first that succeeds, or 0.
 */
using System.Runtime.InteropServices;

namespace SBX509 {
/* TElX509Certificate */

public partial class TElX509Certificate : SBUtils.TSBControlBase
{
	/// <summary>
	/// Reads the fields in the order version, serial, signature algorithm, issuer, validity,
	/// subject, public key info, then the optional unique IDs and extensions; curTag always points
	/// at the next unread child, and each step checks it against Tag.Count before reading.
	/// </summary>
	private void ReadTBSCertificate(SBASN1Tree.TElASN1ConstrainedTag Tag)
	{
		FtbsCertificate.Clear();
		int curTag = 0;
		// Records where the certificate's tag lies and how big it is.
		FCertificateOffset = (int)(Tag.TagOffset);
		FCertificateSize = (int)(Tag.TagSize);
		
		/* check for version tag */
		if (Tag.GetField(curTag).CheckType(SBASN1.__Global.SB_ASN1_A0, true) && (Tag.GetField(curTag) as SBASN1Tree.TElASN1ConstrainedTag).Count == 1 && (Tag.GetField(curTag) as SBASN1Tree.TElASN1ConstrainedTag).GetField(0).CheckType(SBASN1.__Global.SB_ASN1_INTEGER, false))
		{
			// The stored version is the first content byte plus one, so an encoded value of 2
			// gives FVersion 3; an empty integer, or no [0] tag at all, gives version 1.
			byte[] ver = ((Tag.GetField(curTag) as SBASN1Tree.TElASN1ConstrainedTag).GetField(0) as SBASN1Tree.TElASN1SimpleTag).Content;
			if (((ver != null)?((ver.Length)):(0)) > 0)
				FtbsCertificate.FVersion = (byte)(ver[0]+1);
			else
				FtbsCertificate.FVersion = 1;
			// The cursor advances only when the version tag was present, so the serial number may
			// be child 0 or child 1.
			curTag++;
		}
		else
			FtbsCertificate.FVersion = 1;
		
		/* serial number */
		if (curTag >= Tag.Count)
			throw new SBX509Ext.EElCertificateError("Invalid certificate data");
		if (!Tag.GetField(curTag).CheckType(SBASN1.__Global.SB_ASN1_INTEGER, false))
			throw new SBX509Ext.EElCertificateError("Invalid certificate data");
		byte[] sn = ((Tag.GetField(curTag) as SBASN1Tree.TElASN1SimpleTag).Content);
		FtbsCertificate.FSerialNumber = sn;

		// An empty serial is stored as the single byte 0 so that the index into element 0 below
		// always has a byte to read.
		FNegativeSerial = false;
		if ((((FtbsCertificate.FSerialNumber != null)?((FtbsCertificate.FSerialNumber.Length)):(0))) < 1)

		{
			SBUtils.__Global.SetLength(ref FtbsCertificate.FSerialNumber, 1);
			FtbsCertificate.FSerialNumber[0] = 0;
		}
		
		// With the global workaround enabled, a serial whose top bit is set gets a leading zero
		// byte and is flagged as negative: content {0x85, 0x01} becomes {0x00, 0x85, 0x01} with
		// FNegativeSerial true.
		if (((FtbsCertificate.FSerialNumber[0]) >= 0x80) && (SBX509.__Global.NegativeSerialWorkaround))
		{
			SBUtils.__Global.SetLength(ref FtbsCertificate.FSerialNumber, (((FtbsCertificate.FSerialNumber != null)?((FtbsCertificate.FSerialNumber.Length)):(0))) + 1);
			SBUtils.__Global.Move(FtbsCertificate.FSerialNumber, 0, FtbsCertificate.FSerialNumber, 1, (((FtbsCertificate.FSerialNumber != null)?((FtbsCertificate.FSerialNumber.Length)):(0))) - 1);
			FtbsCertificate.FSerialNumber[0] = 0;
			FNegativeSerial = true;
		}
		
		curTag++;
		
		/* check signature algorithm identifier */
		if (curTag >= Tag.Count)
			throw new SBX509Ext.EElCertificateError("Invalid certificate data");
		// The algorithm, both names, validity and key info must all be sequences.
		if (!Tag.GetField(curTag).CheckType(SBASN1.__Global.SB_ASN1_SEQUENCE, true))
			throw new SBX509Ext.EElCertificateError("Invalid certificate data");
		// This is the algorithm identifier inside the signed part; the outer one is read
		// separately by ReadSignatureAlgorithm.
		FtbsCertificate.FSignatureIdentifier = SBAlgorithmIdentifier.TElAlgorithmIdentifier.CreateFromTag(Tag.GetField(curTag) as SBASN1Tree.TElASN1ConstrainedTag);
		FtbsCertificate.FSignature = TElEncryptionParameters.CreateFromAlgorithmIdentifier(FtbsCertificate.FSignatureIdentifier);

		curTag++;
			
		/* issuer name */
		if (curTag >= Tag.Count)
			throw new SBX509Ext.EElCertificateError("Invalid certificate data");
		if (!Tag.GetField(curTag).CheckType(SBASN1.__Global.SB_ASN1_SEQUENCE, true))
			throw new SBX509Ext.EElCertificateError("Invalid certificate data");
		// The parsed RDN entries are then copied one by one, with their OIDs and tags, into
		// FIssuerName.
		ReadRDN(Tag.GetField(curTag) as SBASN1Tree.TElASN1ConstrainedTag, FIssuerRDN);
		for (int i = 0, stop_ = FIssuerRDN.Count - 1; i <= stop_; i++)
		{
			AddFieldByOID(ref FIssuerName, FIssuerRDN.get_OIDs(i), FIssuerRDN.get_Tags(i), FIssuerRDN[i]);
		}

		curTag++;
		
		/* validity */
		if (curTag >= Tag.Count)
			throw new SBX509Ext.EElCertificateError("Invalid certificate data");
		if (!Tag.GetField(curTag).CheckType(SBASN1.__Global.SB_ASN1_SEQUENCE, true))
			throw new SBX509Ext.EElCertificateError("Invalid certificate data");
		// Validity must hold exactly two times, read as NotBefore and then NotAfter.
		if ((Tag.GetField(curTag) as SBASN1Tree.TElASN1ConstrainedTag).Count != 2)
			throw new SBX509Ext.EElCertificateError("Invalid certificate data");
		FtbsCertificate.Validity.NotBefore = ReadTime((Tag.GetField(curTag) as SBASN1Tree.TElASN1ConstrainedTag).GetField(0));
		FtbsCertificate.Validity.NotAfter = ReadTime((Tag.GetField(curTag) as SBASN1Tree.TElASN1ConstrainedTag).GetField(1));

		curTag++;
		
		/* subject name */
		if (curTag >= Tag.Count)
			throw new SBX509Ext.EElCertificateError("Invalid certificate data");
		if (!Tag.GetField(curTag).CheckType(SBASN1.__Global.SB_ASN1_SEQUENCE, true))
			throw new SBX509Ext.EElCertificateError("Invalid certificate data");
		// Same two-step handling as the issuer: parse into FSubjectRDN, then copy each entry into
		// FSubjectName.
		ReadRDN(Tag.GetField(curTag) as SBASN1Tree.TElASN1ConstrainedTag, FSubjectRDN);
		for (int i = 0, stop_1 = FSubjectRDN.Count - 1; i <= stop_1; i++)
		{
			AddFieldByOID(ref FSubjectName, FSubjectRDN.get_OIDs(i), FSubjectRDN.get_Tags(i), FSubjectRDN[i]);
		}

		curTag++;
		
		/* key material */
		if (curTag >= Tag.Count)
			throw new SBX509Ext.EElCertificateError("Invalid certificate data");
		if (!Tag.GetField(curTag).CheckType(SBASN1.__Global.SB_ASN1_SEQUENCE, true))
			throw new SBX509Ext.EElCertificateError("Invalid certificate data");
		ReadSubjectPublicKeyInfo(Tag.GetField(curTag) as SBASN1Tree.TElASN1ConstrainedTag);

		curTag++;

		// A version 1 certificate must end after the public key info; any further child is
		// rejected.
		if ((FtbsCertificate.FVersion <= 1) && (curTag < Tag.Count))
			throw new SBX509Ext.EElCertificateError("Invalid certificate data");

		// For higher versions, every optional trailing field may be absent, so each stage returns
		// quietly when the children run out.
		if (curTag >= Tag.Count)
			return;

		int j;
		/* issuerUID */
		if (Tag.GetField(curTag).CheckType((1<<7) | 1, false))
		{
			// Tag 0x81 is the context-specific primitive tag 1; a leading zero byte of its content
			// is dropped, so {0x00, 0xAB} is stored as {0xAB}.
			FtbsCertificate.FIssuerUniqueID = ((Tag.GetField(curTag) as SBASN1Tree.TElASN1SimpleTag).Content);
			if ((((((FtbsCertificate.FIssuerUniqueID != null)?((FtbsCertificate.FIssuerUniqueID.Length)):(0))) > 0)) && (FtbsCertificate.FIssuerUniqueID[0] == 0))
				FtbsCertificate.FIssuerUniqueID = SBUtils.__Global.CloneBuffer(FtbsCertificate.FIssuerUniqueID, 1, ((FtbsCertificate.FIssuerUniqueID != null)?((FtbsCertificate.FIssuerUniqueID.Length)):(0))-1);
			curTag++;
		}
		
		if (curTag >= Tag.Count)
			return;

		/* subjectUID */
		if (Tag.GetField(curTag).CheckType((1<<7) | 2, false))
		{
			// Same handling for tag 0x82, the context-specific primitive tag 2.
			FtbsCertificate.FSubjectUniqueID = ((Tag.GetField(curTag) as SBASN1Tree.TElASN1SimpleTag).Content);
			if ((((((FtbsCertificate.FSubjectUniqueID != null)?((FtbsCertificate.FSubjectUniqueID.Length)):(0))) > 0)) && (FtbsCertificate.FSubjectUniqueID[0] == 0))
				FtbsCertificate.FSubjectUniqueID = SBUtils.__Global.CloneBuffer(FtbsCertificate.FSubjectUniqueID, 1, ((FtbsCertificate.FSubjectUniqueID != null)?((FtbsCertificate.FSubjectUniqueID.Length)):(0))-1);
			curTag++;
		}

		// Versions up to 2 may carry unique IDs but no extensions, so anything left over here is
		// an error.
		if ((FtbsCertificate.FVersion <= 2) && (curTag < Tag.Count))
			throw new SBX509Ext.EElCertificateError("Invalid certificate data");

		if (curTag >= Tag.Count)
			return;

		/* extensions */
		if (Tag.GetField(curTag).CheckType((2 << 6) | (1 << 5) | 3, true))
		{
			// The tag (0xA3, context-specific constructed 3) must wrap exactly one SEQUENCE whose
			// children are the individual extensions; any other child at this position is
			// rejected.
			if (((Tag.GetField(curTag) as SBASN1Tree.TElASN1ConstrainedTag).Count == 1) && ((Tag.GetField(curTag) as SBASN1Tree.TElASN1ConstrainedTag).GetField(0).CheckType(SBASN1.__Global.SB_ASN1_SEQUENCE, true)))
			{
				// The reader stores parsed extensions into FCertificateExtensions and receives
				// FStrictMode; it is freed in the finally block even when an extension throws.
				SBX509Ext.TElExtensionReader parser = new SBX509Ext.TElExtensionReader(FCertificateExtensions, FStrictMode);
				try
				{
					/* parse extensions */
					for (int i = 0, stop_2 = ((Tag.GetField(curTag) as SBASN1Tree.TElASN1ConstrainedTag).GetField(0) as SBASN1Tree.TElASN1ConstrainedTag).Count - 1; i <= stop_2; i++)
					{
						if (!((Tag.GetField(curTag) as SBASN1Tree.TElASN1ConstrainedTag).GetField(0) as SBASN1Tree.TElASN1ConstrainedTag).GetField(i).CheckType(SBASN1.__Global.SB_ASN1_SEQUENCE, true))
							throw new SBX509Ext.EElCertificateError("Invalid certificate data");

						byte[] OID;
						j = 0;
						SBASN1Tree.TElASN1ConstrainedTag ExtensionTag = (((Tag.GetField(curTag) as SBASN1Tree.TElASN1ConstrainedTag).GetField(0) as SBASN1Tree.TElASN1ConstrainedTag).GetField(i) as SBASN1Tree.TElASN1ConstrainedTag);
						// Each extension is a SEQUENCE of an OID, an optional BOOLEAN and an OCTET
						// STRING; j tracks the position within it because the BOOLEAN may be
						// missing.
						if ((j < ExtensionTag.Count) && (ExtensionTag.GetField(j).CheckType(SBASN1.__Global.SB_ASN1_OID, false)))
							OID = ((ExtensionTag.GetField(j) as SBASN1Tree.TElASN1SimpleTag).Content);
						else
							throw new SBX509Ext.EElCertificateError("Invalid certificate data");
						j++;

						bool Critical;
						if ((j < ExtensionTag.Count) && (ExtensionTag.GetField(j).CheckType(SBASN1.__Global.SB_ASN1_BOOLEAN, false)))
						{
							SBASN1Tree.TElASN1SimpleTag CriticalTag = (ExtensionTag.GetField(j) as SBASN1Tree.TElASN1SimpleTag);
							// Critical is true only for a one-byte content of 0xFF; any other
							// content, or no BOOLEAN at all, counts as not critical.
							Critical = ((CriticalTag.Content != null)?((CriticalTag.Content.Length)):(0))
							== 1 && CriticalTag.Content[0] == 0xFF;
							j++;
						}
						else
							Critical = false;

						byte[] Value;
						if ((j < ExtensionTag.Count) && (ExtensionTag.GetField(j).CheckType(SBASN1.__Global.SB_ASN1_OCTETSTRING, false)))
							Value = (ExtensionTag.GetField(j) as SBASN1Tree.TElASN1SimpleTag).Content;
						else
							throw new SBX509Ext.EElCertificateError("Invalid certificate data");

						parser.ParseExtension(OID, Critical, Value);					
					}
				}
				finally
				{
					object Obj = parser;
					SBUtils.__Global.FreeAndNil(ref Obj);
					parser = (Obj as SBX509Ext.TElExtensionReader);
				}
			}
			else
				throw new SBX509Ext.EElCertificateError("Invalid certificate data");
		}
		else
			throw new SBX509Ext.EElCertificateError("Invalid certificate data");
		// Extensions must be the last child; anything after them makes the data invalid.
		curTag++;

		if (curTag < Tag.Count)
			throw new SBX509Ext.EElCertificateError("Invalid certificate data");
	}

	/// <summary>
	/// Frees any identifier and parameters from an earlier load before creating new ones from Tag,
	/// so reading again replaces rather than accumulates objects.
	/// </summary>
	private void ReadSignatureAlgorithm(SBASN1Tree.TElASN1ConstrainedTag Tag)
	{
		object Obj;
		
		if (FSignatureAlgorithm != null)
		{
			Obj = FSignatureAlgorithm;
			SBUtils.__Global.FreeAndNil(ref Obj);
			FSignatureAlgorithm = (Obj as TElEncryptionParameters);
		}
		
		if (FSignatureAlgorithmIdentifier != null)
		{
			Obj = FSignatureAlgorithmIdentifier;
			SBUtils.__Global.FreeAndNil(ref Obj);
			FSignatureAlgorithmIdentifier = (Obj as SBAlgorithmIdentifier.TElAlgorithmIdentifier);
		}

		FSignatureAlgorithmIdentifier = SBAlgorithmIdentifier.TElAlgorithmIdentifier.CreateFromTag(Tag);
		FSignatureAlgorithm = TElEncryptionParameters.CreateFromAlgorithmIdentifier(FSignatureAlgorithmIdentifier);
	}

	/// <summary>
	/// Collects the result of an RSA generation started under FGenerationToken and loads it as the
	/// secret of new RSA key material.
	/// </summary>
	private void CompleteRSAGeneration()
	{
		int bits = 0;
		byte[] Data = default(byte[]);
		// The first call passes an empty buffer and its result is ignored; it is used to report
		// the needed buffer length through bits, which then sizes Data for the second call.
		SBPKIAsync.__Global.GetGlobalAsyncCalculator().EndRSAGeneration(FGenerationToken, Data, 0, ref bits);
		SBUtils.__Global.SetLength(ref Data, bits);
		if (!SBPKIAsync.__Global.GetGlobalAsyncCalculator().EndRSAGeneration(FGenerationToken, Data, 0, ref bits))
			throw new SBX509Ext.EElCertificateError("Internal Error. Please contact MivaZo support for details.");

		FGenKeyMaterial = new SBPublicKeyCrypto.TElRSAKeyMaterial(FCryptoProvider);
		// Parameters from FGenPublicKeyAlgorithm are loaded before the secret.
		FGenKeyMaterial.LoadParameters(FGenPublicKeyAlgorithm);
		FGenKeyMaterial.LoadSecret(Data, 0, bits);
	}

	/// <summary>
	/// Same two-call pattern as CompleteRSAGeneration, but no algorithm parameters are loaded
	/// before the secret.
	/// </summary>
	private void CompleteDSAGeneration()
	{
		int bits = 0;
		byte[] Data = default(byte[]);
		SBPKIAsync.__Global.GetGlobalAsyncCalculator().EndDSAGeneration(FGenerationToken, Data, 0, ref bits);
		SBUtils.__Global.SetLength(ref Data, bits);
		if (!SBPKIAsync.__Global.GetGlobalAsyncCalculator().EndDSAGeneration(FGenerationToken, Data, 0, ref bits))
			throw new SBX509Ext.EElCertificateError("Internal Error. Please contact MivaZo support for details.");

		FGenKeyMaterial = new SBPublicKeyCrypto.TElDSAKeyMaterial(FCryptoProvider);
		FGenKeyMaterial.LoadSecret(Data, 0, bits);
	}

	/// <summary>
	/// Returns 16 random bytes.
	/// </summary>
	private byte[] GenerateSalt()
	{
		byte[] Result = default(byte[]);
		SBUtils.__Global.SetLength(ref Result, 16);
		SBUtils.__Global.SBRndGenerate(ref Result, (Result != null)?((Result.Length)):(0));
		return Result;
	}

	/// <summary>
	/// Transforms Buffer in place with RC4 under Key; because RC4 XORs a keystream, the same call
	/// both encrypts and decrypts.
	/// </summary>
	private void RC4Crypt(byte[] Key, ref byte[] Buffer)
	{
		SBRC4.TRC4Context ctx = default(SBRC4.TRC4Context);
		SBRC4.__Global.Initialize(ref ctx, Key);
		byte[] arr = default(byte[]);
		SBRC4.__Global.Encrypt(ref ctx, Buffer, ref arr, (uint)((Buffer != null)?((Buffer.Length)):(0)));
		SBUtils.__Global.Move(arr, 0, Buffer, 0, (Buffer != null)?((Buffer.Length)):(0));
	}

	/// <summary>
	/// Returns one HMAC of Salt keyed with the bytes of Pass, using hash algorithm 29441; the hash
	/// object and key material are freed before returning.
	/// </summary>
	private byte[] ComputeHMAC(string Pass, byte[] Salt)
	{
		byte[] m = default(byte[]);
		SBHashFunction.TElHMACKeyMaterial keyMat = new SBHashFunction.TElHMACKeyMaterial(default(SBCryptoProv.TElCustomCryptoProvider));
		keyMat.Key = SBUtils.__Global.BytesOfString(Pass);
		SBHashFunction.TElHashFunction hf;
		hf = new SBHashFunction.TElHashFunction(29441, keyMat);
		hf.Update(Salt, 0, (Salt != null)?((Salt.Length)):(0));
		m = hf.Finish();
		object Obj = hf;
		SBUtils.__Global.FreeAndNil(ref Obj);
		hf = (Obj as SBHashFunction.TElHashFunction);
		Obj = keyMat;
		SBUtils.__Global.FreeAndNil(ref Obj);
		keyMat = (Obj as SBHashFunction.TElHMACKeyMaterial);
		return m;
	}

	/// <summary>
	/// Builds Key in 20-byte blocks: block i is the XOR of Iterations chained HMACs, the first
	/// taken over Salt followed by i as four big-endian bytes and each later one over the previous
	/// output. For Size 24, l is 2, so 40 bytes are built and then cut to 24.
	/// </summary>
	private void DeriveKeyPBKDF2(string Pass, byte[] Salt, int Iterations, int Size, ref byte[] Key)
	{
		const int HLEN = 20;
		int l = (Size - 1) / HLEN + 1;
		SBUtils.__Global.SetLength(ref Key, l * HLEN);
		byte[] m = default(byte[]);
		byte[] f = default(byte[]);
		int k, o;
		for (int i = 1, stop_ = l; i <= stop_; i++)
		{
			SBUtils.__Global.SetLength(ref f, HLEN);
			// f holds the running XOR for the current block and is zeroed at the start of each
			// block.
			SBUtils.__Global.FillChar(f, HLEN, (byte)0, 0);
			k = (Salt != null)?((Salt.Length)):(0);
			SBUtils.__Global.SetLength(ref m, k + 4);
			SBUtils.__Global.Move(Salt, 0, m, 0, k);
			m[k]=(byte)((uint) i >> 24);
			m[k + 1]=(byte)(((uint) i >> 16) & 0xFF);
			m[k + 2]=(byte)(((uint) i >> 8) & 0xFF);
			m[k + 3]=(byte)((uint) i & 0xFF);
			for (k = 0; k <= Iterations - 1; k++)
			{
				// m is replaced by its own HMAC each round, so the salt and counter only feed the
				// first round.
				m = ComputeHMAC(Pass, m);
				for (o = 0; o <= ((m != null)?((m.Length)):(0)) - 1; o++)
				{
					f[o]=(byte)(f[o] ^ m[o]);
				}
			}
			SBUtils.__Global.Move(f, 0, Key, (i - 1) * HLEN, HLEN);
		}

		SBUtils.__Global.SetLength(ref Key, Size);
	}

	/// <summary>
	/// Decrypts InSize bytes of InBuf with Triple-DES in CBC mode into OutBuf at OutIndex and
	/// returns the number of bytes written; with padding enabled this can be fewer than InSize.
	/// </summary>
	private int DecryptTripleDES(byte[] Key, byte[] IV, byte[] InBuf, int InIndex, int InSize, ref byte[] OutBuf, int OutIndex, bool UsePadding)
	{
		SBSymmetricCrypto.TElSymmetricKeyMaterial keyMat = new SBSymmetricCrypto.TElSymmetricKeyMaterial(default(SBCryptoProv.TElCustomCryptoProvider));
		SBSymmetricCrypto.TEl3DESSymmetricCrypto dec = new SBSymmetricCrypto.TEl3DESSymmetricCrypto(SBConstants.__Global.SB_OID_DES_EDE3_CBC, SBSymmetricCrypto.TSBSymmetricCryptoMode.cmDefault, default(SBCryptoProv.TElCustomCryptoProvider));
		try
		{
			keyMat.Key = Key;
			keyMat.IV = IV;
			dec.KeyMaterial = keyMat;
			if (UsePadding)
				dec.Padding = SBSymmetricCrypto.TSBSymmetricCipherPadding.cpPKCS5;
			else
				dec.Padding = SBSymmetricCrypto.TSBSymmetricCipherPadding.cpNone;

			// OutSize enters as the room offered for output and comes back as the amount actually
			// produced.
			int OutSize = InSize;
			dec.Decrypt(InBuf, InIndex, InSize, ref OutBuf, OutIndex, ref OutSize);
			return OutSize;
		}
		finally
		{
			object Obj = dec;
			SBUtils.__Global.FreeAndNil(ref Obj);
			dec = (Obj as SBSymmetricCrypto.TEl3DESSymmetricCrypto);
			Obj = keyMat;
			SBUtils.__Global.FreeAndNil(ref Obj);
			keyMat = (Obj as SBSymmetricCrypto.TElSymmetricKeyMaterial);
		}
	}

	/// <summary>
	/// Class-level factory and format detector for certificates; one shared instance is built in
	/// the static constructor and exposed through Instance.
	/// </summary>
	[StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
	public class MetaClass : System.MarshalByRefObject
	{
		internal static readonly MetaClass instance;
		
		protected internal MetaClass() : base()
		{
		}

		public static MetaClass Instance { get { return instance; } }
		static MetaClass()
		{
			instance = new MetaClass();
		}

		public virtual System.Type ActualType
		{
			get { return typeof(TElX509Certificate); }
		}

		/// <summary>
		/// Returns 2 for PEM, 4 for PVK, 3 for PFX, 5 for the NET loader and 1 for the plain key
		/// loader, taking the first loader that leaves a private key in the certificate, or 0 if
		/// none does.
		/// </summary>
		public int DetectKeyFileFormat(System.IO.Stream Stream, string Password)
		{
			System.IO.MemoryStream TempStream;
			TempStream = new System.IO.MemoryStream();
			try
			{
				// The remaining bytes are copied to memory and the caller's stream is moved back,
				// so detection leaves its position unchanged.
				int Position = (int)(Stream.Position);
				SBUtils.__Global.CopyStream(Stream, TempStream, Stream.Length - Stream.Position);
				TempStream.Position = 0;
				Stream.Position = Position;

				TElX509Certificate Cert = new TElX509Certificate(default(SBUtils.TSBComponentBase));
				try
				{
					bool Handled = false;
					int Result;

					// Handled is never set, so the loop body runs once and ends at the break;
					// every attempt's exceptions are swallowed so the next format is still tried.
					while (!Handled)
					{
						try
						{
							TempStream.Position = 0;
							Result = Cert.LoadKeyFromStreamPEM(TempStream, Password, 0);
							// Any nonzero result other than 7426 is raised and so caught below; a
							// result of 7426 falls through without a raise and blocks the return.
							if ((Result != 0) && (Result != 7426))
								SBPEM.__Global.RaisePEMError(Result);

							if ((Result != 7426) && (Cert.PrivateKeyExists))
							{
								return 2;
							}
						}
						catch {}

						try
						{
							TempStream.Position = 0;
							Result = Cert.LoadKeyFromStreamPVK(TempStream, Password, 0);
							// Same pattern as the PEM attempt, with 20482 as the result that is
							// neither raised nor accepted.
							if ((Result != 0) && (Result != 20482))
								SBX509.__Global.RaiseX509Error(Result);

							if ((Result != 20482) && (Cert.PrivateKeyExists))
							{
								return 4;
							}
						}
						catch {}

						try
						{
							TempStream.Position = 0;
							Result = Cert.LoadFromStreamPFX(TempStream, Password, 0);
							// The PFX attempt loads a whole certificate but succeeds here only if
							// it brought a private key.
							if ((Result != 0) && (Result != 7955))
								SBPKCS12.__Global.RaisePKCS12Error(Result);

							if ((Result != 7955) && (Cert.PrivateKeyExists))
							{
								return 3;
							}
						}
						catch {}

						try
						{
							TempStream.Position = 0;
							Result = Cert.LoadKeyFromStreamNET(TempStream, Password, 0);
							// Same pattern, with 8964 as the result that is neither raised nor
							// accepted.
							if ((Result != 0) && (Result != 8964))
								SBPKCS8.__Global.RaisePKCS8Error(Result);

							if ((Result != 8964) && (Cert.PrivateKeyExists))
							{
								return 5;
							}
						}
						catch {}

						try
						{
							TempStream.Position = 0;
							Cert.LoadKeyFromStream(TempStream, 0);
							// An empty stream loads nothing and raises nothing.
							if (Cert.PrivateKeyExists)
								return 1;
						}
						catch {}
						break;
					}
				}
				finally
				{
					object Obj = Cert;
					SBUtils.__Global.FreeAndNil(ref Obj);
					Cert = (Obj as TElX509Certificate);
				}
			}
			finally
			{
				TempStream.Close();
			}

			return 0;
		}

		/// <summary>
		/// Opens the file read-only and detects its format; any failure, including a file that
		/// cannot be opened, yields 0.
		/// </summary>
		public int DetectKeyFileFormat(string FileName, string Password)
		{
			System.IO.FileStream Stream;
			int Result = 0;
			try
			{
				Stream = new System.IO.FileStream(FileName, System.IO.FileMode.Open, System.IO.FileAccess.Read,
				System.IO.FileShare.Read);
				try
				{
					Result = DetectKeyFileFormat(Stream, Password);
				}
				finally
				{
					Stream.Close();
				}
			}
			catch {}
			return Result;
		}

		/// <summary>
		/// Returns 1 for plain data loaded by LoadFromStream, 2 for PEM, 3 for PFX and 4 for SPC,
		/// taking the first loader that leaves a nonzero CertificateSize, or 0.
		/// </summary>
		public int DetectCertFileFormat(System.IO.Stream Stream)
		{
			System.IO.MemoryStream TempStream;
			TempStream = new System.IO.MemoryStream();
			try
			{
				int Position = (int)(Stream.Position);
				SBUtils.__Global.CopyStream(Stream, TempStream, Stream.Length - Stream.Position);
				TempStream.Position = 0;
				Stream.Position = Position;

				TElX509Certificate Cert = new TElX509Certificate(default(SBUtils.TSBComponentBase));
				try
				{
					bool Handled = false;
					int Result;

					while (!Handled)
					{
						try
						{
							// TempStream is already at position 0 here, so only the later attempts
							// rewind it.
							Cert.LoadFromStream(TempStream, 0);
							if (Cert.CertificateSize > 0)
							{
								return 1;
							}
						}
						catch {}

						try
						{
							TempStream.Position = 0;
							// PEM and PFX are tried with an empty password.
							Result = Cert.LoadFromStreamPEM(TempStream, "", 0);
							if ((Result != 0) && (Result != 7426))
								SBPEM.__Global.RaisePEMError(Result);

							if ((Result != 7426) && (Cert.CertificateSize > 0))
							{
								return 2;
							}
						}
						catch {}

						try
						{
							TempStream.Position = 0;
							Result = Cert.LoadFromStreamPFX(TempStream, "", 0);
							if ((Result != 0) && (Result != 7955))
								SBPKCS12.__Global.RaisePKCS12Error(Result);

							if ((Result != 7955) && (Cert.CertificateSize > 0))
							{
								return 3;
							}
						}
						catch {}

						try
						{
							TempStream.Position = 0;
							// For SPC any nonzero result is raised; there is no result that passes
							// without a raise.
							Result = Cert.LoadFromStreamSPC(TempStream, 0);
							if (Result != 0)
								SBPKCS7.__Global.RaisePKCS7Error(Result);

							if (Cert.CertificateSize > 0)
							{
								return 4;
							}
						}
						catch {}
						break;
					}
				}
				finally
				{
					object Obj = Cert;
					SBUtils.__Global.FreeAndNil(ref Obj);
					Cert = (Obj as TElX509Certificate);
				}
			}
			finally
			{
				TempStream.Close();
			}

			return 0;
		}

		/// <summary>
		/// File wrapper around the stream overload; any failure yields 0.
		/// </summary>
		public int DetectCertFileFormat(string FileName)
		{
			System.IO.FileStream Stream;
			int Result = 0;
			try
			{
				Stream = new System.IO.FileStream(FileName, System.IO.FileMode.Open, System.IO.FileAccess.Read,
				System.IO.FileShare.Read);
				try
				{
					Result = DetectCertFileFormat(Stream);
				}
				finally
				{
					Stream.Close();
				}
			}
			catch {}
			return Result;
		}
		
		/// <summary>
		/// Factory methods returning a new certificate, with or without an owner.
		/// </summary>
		public object @new()
		{
			return new TElX509Certificate();
		}
		
		public object @new(SBUtils.TSBComponentBase Owner)
		{
			return new TElX509Certificate(Owner);
		}
	}
}
}
