/*
 * Holds shared constants and helpers for X.509 handling: format, key-file, error, store-type and
 * validation codes, error messages, and routines for PVK keys, algorithm identifiers and Windows
 * certificate stores. PVK_DeriveKey turns a password and salt into a 16-byte key, and PVK_CheckKey
 * feeds that key to RC4 and decrypts the first four bytes to test it against a fixed magic value.
 * ReadAlgorithmIdentifier walks an ASN.1 AlgorithmIdentifier, picks the algorithm from its OID and
 * builds the matching parameters object, using StripSignByte to drop a leading zero from integer
 * fields. RaiseX509Error turns numeric error codes into exceptions with matching messages. No
 * instance state is kept; the static NegativeSerialWorkaround flag is the only mutable shared
 * value.
 */
using System;
using System.Runtime.InteropServices;
using SBPublicKeyCrypto;
using SBASN1Tree;
using SBX509Ext;

namespace SBX509 {
/// <summary>
/// Static members only; Unit at the end of the file inherits all of them, so the same helpers can
/// be reached under either class name.
/// </summary>
[StructLayout(LayoutKind.Auto, CharSet=CharSet.Auto)]
public class __Global : SBUtils.__Global
{
	
	/// <summary>
	/// Returns a fresh 16-byte key on every path. The SHA-1 digest is 20 bytes, so both modes
	/// truncate it; the weak mode keeps even less of it.
	/// </summary>
	public static byte[] PVK_DeriveKey(byte[] Password, byte[] Salt, bool AWeakMethod)
	{
		SBUtils.TMessageDigest160  TempDigest;
		byte[]  TempBuffer = null;
		// The salt is combined with the password through the TBufferTypeConst + operator, with the
		// salt on the left. Swapping the operands would change the digest and every key derived
		// from it.
		TempDigest = SBSHA.__Global.HashSHA1((byte[])((SBUtils.TBufferTypeConst)Salt + Password));
		// The key length is fixed at 16 bytes whatever the password or salt length, including
		// empty inputs.
		SBUtils.Unit.SetLength(ref TempBuffer, 16);
		if (AWeakMethod)
		{
			// Weak mode keeps 5 digest bytes and zeroes the remaining 11. The buffer stays 16
			// bytes long, but only 40 bits of it depend on the password.
			SBUtils.Unit.Move(SBUtils.Unit.StructureToByteArray(TempDigest), 0, TempBuffer, 0, 5);
			SBUtils.Unit.ZeroMemory(TempBuffer, 5, 11);
		}
		else
		{
			// Strong mode copies TempBuffer.Length bytes, which is 16 after the SetLength above.
			// The last 4 of the 20 digest bytes are dropped.
			SBUtils.Unit.Move(SBUtils.Unit.StructureToByteArray(TempDigest),0,TempBuffer,0, TempBuffer != null ? TempBuffer.Length : 0);
		}
		return TempBuffer;
	}
	
	
	/// <summary>
	/// Certificate container format codes, numbered 0 to 4; zero means the format is unknown.
	/// </summary>
	public  const short cfUnknown = (short)0;
	
	public  const short cfDER = (short)1;
	
	public  const short cfPEM = (short)2;
	
	public  const short cfPFX = (short)3;
	
	public  const short cfSPC = (short)4;
	
	/// <summary>
	/// Key file format codes, numbered 0 to 5. The first four share their values with the cf* codes
	/// above, and kffPVK and kffNET have no cf* counterpart.
	/// </summary>
	public  const short kffUnknown = (short)0;
	
	public  const short kffDER = (short)1;
	
	public  const short kffPEM = (short)2;
	
	public  const short kffPFX = (short)3;
	
	public  const short kffPVK = (short)4;
	
	public  const short kffNET = (short)5;
	
	/// <summary>
	/// Error codes form a consecutive run from 20481 to 20488. RaiseX509Error switches on these
	/// exact values, so renumbering one changes which message it raises.
	/// </summary>
	public  const int SB_X509_ERROR_INVALID_PVK_FILE = (int)20481;
	
	public  const int SB_X509_ERROR_INVALID_PASSWORD = (int)20482;
	
	public  const int SB_X509_ERROR_NO_PRIVATE_KEY = (int)20483;
	
	public  const int SB_X509_ERROR_UNSUPPORTED_ALGORITHM = (int)20484;
	
	public  const int SB_X509_ERROR_INVALID_PRIVATE_KEY = (int)20485;
	
	public  const int SB_X509_ERROR_INTERNAL_ERROR = (int)20486;
	
	public  const int SB_X509_ERROR_BUFFER_TOO_SMALL = (int)20487;
	
	public  const int SB_X509_ERROR_NO_CERTIFICATE = (int)20488;
	
	/// <summary>
	/// Distinct powers of two, from 1 to 16, so several of these can be combined in one int with
	/// bitwise OR and tested with AND.
	/// </summary>
	public  const int BT_WINDOWS = 1;
	
	public  const int BT_PKCS11 = 2;
	
	public  const int BT_WAB = 4;
	
	public  const int BT_OUTLOOK = 8;
	
	public  const int BT_FILE = 16;
	
	/// <summary>
	/// Also distinct single bits, from 1 to 32, so one short can carry several of these results at
	/// the same time.
	/// </summary>
	public  const short vrBadData = (short)1;
	
	public  const short vrRevoked = (short)2;
	
	public  const short vrNotYetValid = (short)4;
	
	public  const short vrExpired = (short)8;
	
	public  const short vrInvalidSignature = (short)16;
	
	public  const short vrUnknownCA = (short)32;
	
	///   <summary>
	///   The file is not a valid PVK file.
	///   </summary>
	internal  const string sInvalidPVKFormat = "Invalid file format (possibly not a PVK?)";
	
	///   <summary>
	///   A password was invalid.
	///   </summary>
	internal  const string sIncorrectPassphrase = "Incorrect password";
	
	///   <summary>
	///   Buffer is too small to receive data.
	///   </summary>
	internal  const string sNotEnoughBufferSpace = "Not enough buffer space";
	
	///   <summary>
	///   The certificate data is invalid.
	///   </summary>
	internal  const string SInvalidtbsCert = "Invalid certificate data";
	
	///   <summary>
	///   The private key could not be found.
	///   </summary>
	internal  const string SPrivateKeyNotFound = "Private key not found";
	
	///   <summary>
	///   An invalid pointer was passed.
	///   </summary>
	internal  const string SInvalidPointer = "Invalid pointer";
	
	///   <summary>
	///   The request signature is invalid.
	///   </summary>
	internal  const string SInvalidRequestSignature = "Invalid request signature";
	
	///   <summary>
	///   Unknown algorithm.
	///   </summary>
	internal  const string SUnknownAlgorithm = "Unknown algorithm";
	
	///   <summary>
	///   Internal error.
	///   </summary>
	internal  const string SInternalError = "Internal Error. Please contact MivaZo support for details.";
	
	///   <summary>
	///   No certificate found.
	///   </summary>
	internal  const string SNoCertificateFound = "No certificate found";
	
	///   <summary>
	///   No X.509 certificate data found.
	///   </summary>
	internal  const string SInvalidCertificate = "No X.509 certificate data found";
	
	///   <summary>
	///   No private key found.
	///   </summary>
	internal  const string SInvalidPrivateKey = "No private key found";
	
	///   <summary>
	///   Invalid algorithm identifier.
	///   </summary>
	internal  const string SInvalidAlgorithmIdentifier = "Invalid algorithm identifier";
	
	///   <summary>
	///   Certificate algorithm mismatch.
	///   </summary>
	internal  const string SCertAlgorithmMismatch = "Certificate algorithm mismatch";
	
	///   <summary>
	///   Invalid public key algorithm.
	///   </summary>
	internal  const string SInvalidPublicKeyAlgorithm = "Invalid public key algorithm";
	
	///   <summary>
	///   Invalid signature algorithm.
	///   </summary>
	internal  const string SInvalidSignatureAlgorithm = "Invalid signature algorithm";
	
	///   <summary>
	///   Certificate is not being generated.
	///   </summary>
	internal  const string SCertIsNotBeingGenerated = "Certificate is not being generated (use BeginGenerate() method)";
	
	/// <summary>
	/// The given certificate is too long.
	/// </summary>
	internal  const string SCertificateTooLong = "Certificate is too long";
	
	/// <summary>
	/// Public key is too long.
	/// </summary>
	internal  const string SPublicKeyTooLong = "Public key is too long";
	
	/// <summary>
	/// Invalid PKCS#15 ASN.1 data.
	/// </summary>
	internal  const string SInvalidPKCS15ASN1Data = "Invalid PKCS#15 ASN.1 data";
	
	/// <summary>
	/// Invalid password.
	/// </summary>
	internal  const string SInvalidPassword = "Invalid password";
	
	/// <summary>
	/// Invalid key material.
	/// </summary>
	internal  const string SInvalidKeyMaterial = "Invalid key material";
	
	/// <summary>
	/// Invalid parameter.
	/// </summary>
	internal  const string SInvalidParameter = "Invalid parameter";
	
	/// <summary>
	/// 32768 bytes, which is eight times SB_CERT_BUFFER_SIZE below.
	/// </summary>
	internal  const int SB_MAX_CERT_LENGTH = 32768;
	
	internal  const int SB_CERT_BUFFER_SIZE = 4096;
	
	/// <summary>
	/// Throws EElX509Error with the message for the code and the code itself.
	/// SB_X509_ERROR_NO_CERTIFICATE and any unlisted value fall through the switch, so the method
	/// returns without throwing.
	/// </summary>
	public static void RaiseX509Error(int ErrorCode)
	{
		switch( ErrorCode )
		{
			case (int)SBX509.__Global.SB_X509_ERROR_INVALID_PVK_FILE:
				throw new SBX509.EElX509Error(SBX509.__Global.sInvalidPVKFormat, (int)SBX509.__Global.SB_X509_ERROR_INVALID_PVK_FILE, 0);
			case (int)SBX509.__Global.SB_X509_ERROR_INVALID_PASSWORD:
				throw new SBX509.EElX509Error(SBX509.__Global.sIncorrectPassphrase, (int)SBX509.__Global.SB_X509_ERROR_INVALID_PASSWORD, 0);
			case (int)SBX509.__Global.SB_X509_ERROR_NO_PRIVATE_KEY:
				throw new SBX509.EElX509Error(SBX509.__Global.SPrivateKeyNotFound, (int)SBX509.__Global.SB_X509_ERROR_NO_PRIVATE_KEY, 0);
			case (int)SBX509.__Global.SB_X509_ERROR_UNSUPPORTED_ALGORITHM:
				throw new SBX509.EElX509Error(SBX509.__Global.SUnknownAlgorithm, (int)SBX509.__Global.SB_X509_ERROR_UNSUPPORTED_ALGORITHM, 0);
			case (int)SBX509.__Global.SB_X509_ERROR_INVALID_PRIVATE_KEY:
				throw new SBX509.EElX509Error(SBX509.__Global.SInvalidPrivateKey, (int)SBX509.__Global.SB_X509_ERROR_INVALID_PRIVATE_KEY, 0);
			case (int)SBX509.__Global.SB_X509_ERROR_INTERNAL_ERROR:
				throw new SBX509.EElX509Error(SBX509.__Global.SInternalError, (int)SBX509.__Global.SB_X509_ERROR_INTERNAL_ERROR, 0);
			case (int)SBX509.__Global.SB_X509_ERROR_BUFFER_TOO_SMALL:
				throw new SBX509.EElX509Error(SBX509.__Global.sNotEnoughBufferSpace, (int)SBX509.__Global.SB_X509_ERROR_BUFFER_TOO_SMALL, 0);
		}
	}
	
	
	/// <summary>
	/// Returns true when Key decrypts the four bytes at InStartIndex to the expected magic. Context
	/// is passed by ref and reinitialized here, so a caller that keeps decrypting with it continues
	/// from the byte after the magic.
	/// </summary>
	internal static bool PVK_CheckKey(byte[] Key, byte[] InBuffer, int InStartIndex, ref byte[] OutBuffer, int OutStartIndex, ref SBRC4.TRC4Context Context)
	{
		bool Result;
		byte[]  TempMagic = null;
		// Reinitializing first means whatever state Context held before the call is discarded, so
		// each key attempt starts its keystream from the beginning.
		SBRC4.__Global.Initialize(ref Context, Key);
		// The magic is decrypted in a separate four-byte copy, so InBuffer itself is never
		// modified.
		SBUtils.Unit.SetLength(ref TempMagic, 4);
		SBUtils.Unit.Move(InBuffer, InStartIndex, TempMagic, 0, 4);
		SBRC4.__Global.Decrypt(ref Context, TempMagic, ref TempMagic, 4);
		// "RSA2" magic
		Result = System.BitConverter.ToInt32(TempMagic, 0) == 0x32415352;
		// OutBuffer is written only on a match. On failure its contents at OutStartIndex are left
		// untouched.
		if (Result)
		{
			SBUtils.Unit.Move(TempMagic, 0, OutBuffer, OutStartIndex, 4);
		}
		return Result;
	}
	
	
	/// <summary>
	/// Sets EncParams to a new parameters object that fits the algorithm found in field 0, or
	/// leaves it null when the OID maps to a value with no case below. It throws
	/// EElCertificateError when the structure is malformed.
	/// </summary>
	internal static void ReadAlgorithmIdentifier(TElASN1ConstrainedTag Tag, ref TElEncryptionParameters EncParams)
	{
		Int32  SaltLength = 0;
		Int32  MessageDigestAlgorithm = 0;
		Int32  TrailerField = 0;
		Int32  MaskGenerationFunction = 0;
		Int32  MaskGenerationHashFunction = 0;
		string TempStr = null;
		byte[] Temp = null;
		Int32 TempInteger = 0;
		
		EncParams = null;
		// Field 0 must be an OID. Everything after it depends on the algorithm that the OID
		// identifies.
		if ((Tag.Count < 1) || (!Tag.GetField(0).CheckType((int)SBASN1.__Global.SB_ASN1_OID, false)))
			throw new EElCertificateError(__Global.SInvalidAlgorithmIdentifier);
		
		byte[] Algorithm = (Tag.GetField(0) as TElASN1SimpleTag).Content;
		// A result of 0x7fff means the OID is not a public-key algorithm, so the same OID is
		// looked up again as a signature algorithm.
		Int32 aid = SBUtils.Unit.GetPKAlgorithmByOID(Algorithm);
		if (aid == 0x7fff)
			aid = SBUtils.Unit.GetSigAlgorithmByOID(Algorithm);
		switch( aid )
		{
			// These values share the PKCS#1 handling: an optional second field is accepted when it
			// is NULL or INTEGER, and its contents are not read.
			case 0:
			case 1:
			case 2:
			case 3:
			case 7:
			case 8:
			case 9:
			case 10:
			case 13:
				// RSA PKCS#1
				if (((Tag.Count >= 2) && (!Tag.GetField(1).CheckType((int)SBASN1.__Global.SB_ASN1_NULL, false)) && 
					(!Tag.GetField(1).CheckType((int)SBASN1.__Global.SB_ASN1_INTEGER, false))) && (Tag.Count != 1)) 
						throw new EElCertificateError(__Global.SInvalidAlgorithmIdentifier);
				
				// don't read these params since there's no attributes anyway
				EncParams = new TElRSAEncryptionParameters();
				break;
			// RSA-PSS accepts at most one parameter field. Without it, the fixed defaults below
			// are used.
			case 11:
				// RSA-PSS
				if (Tag.Count > 2)
					throw new EElCertificateError(__Global.SInvalidAlgorithmIdentifier);
				
				EncParams = new TElRSAPSSSignParameters();
				if (Tag.Count == 2)
				{
					Int32 Size = 0;
					// The first SaveToBuffer call is made with a null buffer to learn the encoded
					// size. The second call, after allocation, writes the bytes. The same two-call
					// pattern is used for OAEP.
					Tag.GetField(1).SaveToBuffer(ref Temp, ref Size);
					SBUtils.Unit.SetLength(ref Temp, Size);
					Tag.GetField(1).SaveToBuffer(ref Temp, ref Size);
					if (!SBPublicKeyCrypto.TElRSAKeyMaterial.MetaClass.Instance.ReadPSSParams(Temp, 0, 
							Size, ref MessageDigestAlgorithm, ref SaltLength, ref MaskGenerationFunction, 
							ref MaskGenerationHashFunction, ref TrailerField))
						throw new EElCertificateError(__Global.SInvalidAlgorithmIdentifier);
				}
				else
				{
					// default values
					SaltLength = 20;
					MessageDigestAlgorithm = 0x7101; // SHA-1
					TrailerField = 1;
					MaskGenerationFunction = 0x201; // MGF1
					MaskGenerationHashFunction = 0x7101; // SHA-1
				}

				((EncParams as TElRSAPSSSignParameters)).FSaltSize = SaltLength;
				((EncParams as TElRSAPSSSignParameters)).FHashAlgorithm = MessageDigestAlgorithm;
				((EncParams as TElRSAPSSSignParameters)).FTrailerField = TrailerField;
				((EncParams as TElRSAPSSSignParameters)).FMGF = MaskGenerationFunction;
				((EncParams as TElRSAPSSSignParameters)).FMGFHashAlgorithm = MaskGenerationHashFunction;
				break;
			// RSA-OAEP. This case does not reject a third field: with any count other than 2, the
			// defaults are applied.
			case 12:
				// RSA-OAEP
				TempInteger = 0;
				
				if (Tag.Count == 2)
				{
					Tag.GetField(1).SaveToBuffer(ref Temp, ref TempInteger);
					SBUtils.Unit.SetLength(ref Temp, TempInteger);
					Tag.GetField(1).SaveToBuffer(ref Temp, ref TempInteger);
					EncParams = new TElRSAOAEPEncryptionParameters();
					
					// ReadOAEPParams fills the hash, the MGF hash and the label. The MGF itself is
					// always set to MGF1 below, whatever the encoding says.
					if (!TElRSAKeyMaterial.MetaClass.Instance.ReadOAEPParams(Temp, 0, 
							TempInteger, ref MessageDigestAlgorithm, ref MaskGenerationHashFunction, ref TempStr))
						throw new EElCertificateError(__Global.SInvalidAlgorithmIdentifier);
				}
				else
				{
					// defaults
					EncParams = new TElRSAOAEPEncryptionParameters();
					MessageDigestAlgorithm = 0x7101; // SHA-1
					TempStr = "";
					MaskGenerationHashFunction = 0x7101; // SHA-1
				}
				
				((EncParams as TElRSAOAEPEncryptionParameters)).FHashAlgorithm = MessageDigestAlgorithm;
				((EncParams as TElRSAOAEPEncryptionParameters)).FStrLabel = TempStr;
				((EncParams as TElRSAOAEPEncryptionParameters)).FMGFHashAlgorithm = MaskGenerationHashFunction;
				((EncParams as TElRSAOAEPEncryptionParameters)).FMGF = 0x201; // MGF1
				break;
			// DSA. Parameters are optional, but when present they must be a SEQUENCE of exactly
			// three INTEGERs. Without them EncParams stays null.
			case 4:
				// DSA
				if (Tag.Count == 2)
				{
					if ((!Tag.GetField(1).CheckType((int)SBASN1.__Global.SB_ASN1_SEQUENCE, true)) || 
						((Tag.GetField(1) as TElASN1ConstrainedTag).Count != 3) || (!(Tag.GetField(1) as TElASN1ConstrainedTag).GetField(0).CheckType((int)SBASN1.__Global.SB_ASN1_INTEGER, false)) ||
						(!(Tag.GetField(1) as TElASN1ConstrainedTag).GetField(1).CheckType((int)SBASN1.__Global.SB_ASN1_INTEGER, false)) || 
						(!(Tag.GetField(1) as TElASN1ConstrainedTag).GetField(2).CheckType((int)SBASN1.__Global.SB_ASN1_INTEGER, false)))
						throw new EElCertificateError(__Global.SInvalidAlgorithmIdentifier);
					
					// Fields are read in the order P, Q, G. The Diffie-Hellman case below reads P,
					// G, Q instead.
					EncParams = new TElDSAEncryptionParameters();
					((EncParams as TElDSAEncryptionParameters)).P = StripSignByte(((((Tag.GetField(1) as TElASN1ConstrainedTag).GetField(0)) as TElASN1SimpleTag).Content));
					((EncParams as TElDSAEncryptionParameters)).Q = StripSignByte(((((Tag.GetField(1) as TElASN1ConstrainedTag).GetField(1)) as TElASN1SimpleTag).Content));
					((EncParams as TElDSAEncryptionParameters)).G = StripSignByte(((((Tag.GetField(1) as TElASN1ConstrainedTag).GetField(2)) as TElASN1SimpleTag).Content));
				}
				else
				if (Tag.Count != 1)
					throw new EElCertificateError(__Global.SInvalidAlgorithmIdentifier);
				
				break;
			// DSA with SHA-1 always yields an empty TElDSAEncryptionParameters. A second field is
			// allowed only when it is NULL.
			case 5:
				// DSA with SHA-1
				if (Tag.Count != 1)
				{
					if ((Tag.Count != 2) || (!Tag.GetField(0).CheckType((int)SBASN1.__Global.SB_ASN1_OID, false)) || 
						(!Tag.GetField(1).CheckType((int)SBASN1.__Global.SB_ASN1_NULL, false)))
						throw new EElCertificateError(__Global.SInvalidAlgorithmIdentifier);
					EncParams = new TElDSAEncryptionParameters();
				} else EncParams = new TElDSAEncryptionParameters();
				break;
			// Diffie-Hellman needs a parameter SEQUENCE with at least three INTEGERs. Any fields
			// after the third are ignored.
			case 6:
				// Diffie-Hellman public number
				if ((Tag.Count != 2) || (!Tag.GetField(1).CheckType((int)SBASN1.__Global.SB_ASN1_SEQUENCE, true)) ||
					((Tag.GetField(1) as TElASN1ConstrainedTag).Count < 3) || (!(Tag.GetField(1) as TElASN1ConstrainedTag).GetField(0).CheckType((int)SBASN1.__Global.SB_ASN1_INTEGER, false)) ||
					(!(Tag.GetField(1) as TElASN1ConstrainedTag).GetField(1).CheckType((int)SBASN1.__Global.SB_ASN1_INTEGER, false)) || 
					(!(Tag.GetField(1) as TElASN1ConstrainedTag).GetField(2).CheckType((int)SBASN1.__Global.SB_ASN1_INTEGER, false)))
					throw new EElCertificateError(__Global.SInvalidAlgorithmIdentifier);
				
				// P, G and Q are taken from fields 0, 1 and 2 in that order. Each has its sign
				// byte stripped.
				EncParams = new TElDHEncryptionParameters();
				((EncParams as TElDHEncryptionParameters)).P = StripSignByte(((((Tag.GetField(1) as TElASN1ConstrainedTag).GetField(0)) as TElASN1SimpleTag).Content));
				((EncParams as TElDHEncryptionParameters)).G = StripSignByte(((((Tag.GetField(1) as TElASN1ConstrainedTag).GetField(1)) as TElASN1SimpleTag).Content));
				((EncParams as TElDHEncryptionParameters)).Q = StripSignByte(((((Tag.GetField(1) as TElASN1ConstrainedTag).GetField(2)) as TElASN1SimpleTag).Content));
				break;
			// These values produce an empty TElECParameters. The only accepted extra field is a
			// NULL.
			case 15:
			case 16:
			case 17:
			case 18:
			case 19:
			case 20:
				// ECDSA
				if (Tag.Count != 1)
				{
					if ((Tag.Count != 2) || (!Tag.GetField(0).CheckType((int)SBASN1.__Global.SB_ASN1_OID, false)) || 
						(!Tag.GetField(1).CheckType((int)SBASN1.__Global.SB_ASN1_NULL, false)))
						throw new EElCertificateError(__Global.SInvalidAlgorithmIdentifier);

					EncParams = new TElECParameters();
				} else EncParams = new TElECParameters();
				break;
			// The parameters must be a SEQUENCE holding exactly one OID, and that OID is mapped to
			// the hash algorithm.
			case 22:
				// ECDSA with specified hash algorithm
				if ((Tag.Count != 2) || (!Tag.GetField(1).CheckType((int)SBASN1.__Global.SB_ASN1_SEQUENCE, true)) ||
					((Tag.GetField(1) as TElASN1ConstrainedTag).Count != 1) || 
						(!(Tag.GetField(1) as TElASN1ConstrainedTag).GetField(0).CheckType((int)SBASN1.__Global.SB_ASN1_OID, false)))
					throw new EElCertificateError(__Global.SInvalidAlgorithmIdentifier);

				EncParams = new TElECParameters();
				((EncParams as TElECParameters)).HashAlgorithm = SBUtils.Unit.GetHashAlgorithmByOID(((((Tag.GetField(1) as TElASN1ConstrainedTag).GetField(0)) as TElASN1SimpleTag).Content));
				break;
			// EC public key: field 1 is either a named-curve OID or an explicit curve SEQUENCE.
			// NULL and every other type are rejected.
			case 21:
				// EC public key
				if (Tag.Count != 2)
					throw new EElCertificateError(__Global.SInvalidAlgorithmIdentifier);
					
				// Named curve: the OID bytes are stored as Curve and no other parameters are read.
				if (Tag.GetField(1).CheckType((int)SBASN1.__Global.SB_ASN1_OID, false))
				{
					EncParams = new TElECParameters();
					((EncParams as TElECParameters)).Curve = ((Tag.GetField(1) as TElASN1SimpleTag).Content);
					((EncParams as TElECParameters)).SpecifiedCurve = false;
				}
				else if (Tag.GetField(1).CheckType((int)SBASN1.__Global.SB_ASN1_SEQUENCE, true))
				{
					TElASN1ConstrainedTag CurveTag = (Tag.GetField(1) as TElASN1ConstrainedTag);
					// An explicit curve needs at least five fields in order: version INTEGER,
					// field-ID SEQUENCE, curve SEQUENCE, base OCTET STRING and order INTEGER.
					if ((CurveTag.Count < 5) || (!CurveTag.GetField(0).CheckType((int)SBASN1.__Global.SB_ASN1_INTEGER, false)) ||
						(!CurveTag.GetField(1).CheckType((int)SBASN1.__Global.SB_ASN1_SEQUENCE, true)) ||
						(!CurveTag.GetField(2).CheckType((int)SBASN1.__Global.SB_ASN1_SEQUENCE, true)) || 
						(!CurveTag.GetField(3).CheckType((int)SBASN1.__Global.SB_ASN1_OCTETSTRING, false)) || 
						(!CurveTag.GetField(4).CheckType((int)SBASN1.__Global.SB_ASN1_INTEGER, false)))
							throw new EElCertificateError(__Global.SInvalidAlgorithmIdentifier);

					TElECParameters Params = new TElECParameters();
					// SpecifiedCurve parameters
					EncParams = Params;
					Params.SpecifiedCurve = true;
					try
					{
						Params.Version = SBASN1Tree.__Global.ASN1ReadInteger((CurveTag.GetField(0) as TElASN1SimpleTag));
						// Only versions 1 to 3 are accepted.
						if ((Params.Version < 1) || ((EncParams as TElECParameters).Version > 3))
							throw new EElCertificateError(__Global.SInvalidAlgorithmIdentifier);

						if (!CurveTag.GetField(1).CheckType((int)SBASN1.__Global.SB_ASN1_SEQUENCE, true))
							throw new EElCertificateError(__Global.SInvalidAlgorithmIdentifier);
						CurveTag = (CurveTag.GetField(1) as TElASN1ConstrainedTag);
						if ((CurveTag.Count != 2) || (!CurveTag.GetField(0).CheckType((int)SBASN1.__Global.SB_ASN1_OID, false)))
							throw new EElCertificateError(__Global.SInvalidAlgorithmIdentifier);

						// FieldID first holds the field-type OID. For binary fields it is
						// overwritten later with the basis OID.
						Params.FieldID = ((CurveTag.GetField(0) as TElASN1SimpleTag).Content);
						if (SBUtils.Unit.CompareContent(Params.FieldID, SBConstants.__Global.SB_OID_FLD_TYPE_FP))
						{
							if (!CurveTag.GetField(1).CheckType((int)SBASN1.__Global.SB_ASN1_INTEGER, false))
								throw new EElCertificateError(__Global.SInvalidAlgorithmIdentifier);

							Params.P = StripSignByte(((CurveTag.GetField(1) as TElASN1SimpleTag).Content));
							// A prime field keeps P with its leading zero stripped by StripSignByte.
							Params.FieldType = 0x6001; // prime field
						}
						else if (SBUtils.Unit.CompareContent(Params.FieldID, SBConstants.__Global.SB_OID_FLD_TYPE_F2M))
						{
							if (!CurveTag.GetField(1).CheckType((int)SBASN1.__Global.SB_ASN1_SEQUENCE, true))
								throw new EElCertificateError(__Global.SInvalidAlgorithmIdentifier);
							
							CurveTag = (CurveTag.GetField(1) as TElASN1ConstrainedTag);
							if ((CurveTag.Count != 3) || (!CurveTag.GetField(0).CheckType((int)SBASN1.__Global.SB_ASN1_INTEGER, false)) || 
								(!CurveTag.GetField(1).CheckType((int)SBASN1.__Global.SB_ASN1_OID, false)))
									throw new EElCertificateError(__Global.SInvalidAlgorithmIdentifier);

							// The normal-basis OID is recognized but rejected as an unknown
							// algorithm, not as a malformed identifier.
							if (SBUtils.Unit.CompareContent(((CurveTag.GetField(1) as TElASN1SimpleTag).Content), SBConstants.__Global.SB_OID_FLD_BASIS_N))
								throw new EElCertificateError(__Global.SUnknownAlgorithm);

							if (SBUtils.Unit.CompareContent(((CurveTag.GetField(1) as TElASN1SimpleTag).Content), SBConstants.__Global.SB_OID_FLD_BASIS_T))
							{
								if (!CurveTag.GetField(2).CheckType((int)SBASN1.__Global.SB_ASN1_INTEGER, false))
									throw new EElCertificateError(__Global.SInvalidAlgorithmIdentifier);

								// Trinomial basis: only K1 is meaningful, so K2 and K3 are zeroed.
								// P is emptied because binary fields carry no prime.
								Params.K1 = SBASN1Tree.__Global.ASN1ReadInteger((CurveTag.GetField(2) as TElASN1SimpleTag));
								Params.K2 = 0;
								Params.K3 = 0;
								Params.P = SBUtils.Unit.EmptyArray;
								Params.FieldType = 0x6002; // binary field
							} 
							else if (SBUtils.Unit.CompareContent(((CurveTag.GetField(1) as TElASN1SimpleTag).Content), 
								SBConstants.__Global.SB_OID_FLD_BASIS_P))
							{
								if (!CurveTag.GetField(2).CheckType((int)SBASN1.__Global.SB_ASN1_SEQUENCE, true))
									throw new EElCertificateError(__Global.SInvalidAlgorithmIdentifier);

								TElASN1ConstrainedTag BasisTag = (CurveTag.GetField(2) as TElASN1ConstrainedTag);
								if ((BasisTag.Count < 3) || (!BasisTag.GetField(0).CheckType((int)SBASN1.__Global.SB_ASN1_INTEGER, false)) || 
									(!BasisTag.GetField(1).CheckType((int)SBASN1.__Global.SB_ASN1_INTEGER, false)) || 
									(!BasisTag.GetField(2).CheckType((int)SBASN1.__Global.SB_ASN1_INTEGER, false)))
										throw new EElCertificateError(__Global.SInvalidAlgorithmIdentifier);

								Params.K1 = SBASN1Tree.__Global.ASN1ReadInteger((BasisTag.GetField(0) as TElASN1SimpleTag));
								Params.K2 = SBASN1Tree.__Global.ASN1ReadInteger((BasisTag.GetField(1) as TElASN1SimpleTag));
								Params.K3 = SBASN1Tree.__Global.ASN1ReadInteger((BasisTag.GetField(2) as TElASN1SimpleTag));
								// Pentanomial exponents must be strictly increasing and positive.
								// For example, 1, 3, 5 passes, while 2, 2, 7 is rejected because
								// K2 is not greater than K1.
								if ((Params.K1 <= 0) || (Params.K2 <= Params.K1) || (Params.K3 <= Params.K2))
									throw new EElCertificateError(__Global.SInvalidAlgorithmIdentifier);

								Params.P = SBUtils.Unit.EmptyArray;
								Params.FieldType = 0x6002; // binary field
							}
							else throw new EElCertificateError(__Global.SInvalidAlgorithmIdentifier);
							
							// M is taken from the degree INTEGER in field 0. FieldID becomes the
							// basis OID, replacing the field-type OID saved earlier.
							Params.M = SBASN1Tree.__Global.ASN1ReadInteger(CurveTag.GetField(0) as TElASN1SimpleTag);
							Params.FieldID = ((CurveTag.GetField(1) as TElASN1SimpleTag).Content);
						}
						else throw new EElCertificateError(__Global.SInvalidAlgorithmIdentifier);

						// This steps back to the outer curve SEQUENCE and takes its field 2, which
						// holds the curve coefficients.
						CurveTag = ((Tag.GetField(1) as TElASN1ConstrainedTag).GetField(2) as TElASN1ConstrainedTag);
						// The coefficients are two OCTET STRINGs, A and B, plus an optional seed.
						if (((CurveTag.Count < 2) || (CurveTag.Count > 3)) || (!CurveTag.GetField(0).CheckType((int)SBASN1.__Global.SB_ASN1_OCTETSTRING, false)) || 
							(!CurveTag.GetField(1).CheckType((int)SBASN1.__Global.SB_ASN1_OCTETSTRING, false))) 
								throw new EElCertificateError(__Global.SInvalidAlgorithmIdentifier);
						
						// A version above 1 requires the seed, so a two-field curve is rejected
						// for versions 2 and 3.
						if (((Params.Version > 1)) && (CurveTag.Count == 2)) throw new EElCertificateError(__Global.SInvalidAlgorithmIdentifier);
						if (((CurveTag.Count == 3)) && (!CurveTag.GetField(2).CheckType((int)SBASN1.__Global.SB_ASN1_BITSTRING, false)))
							throw new EElCertificateError(__Global.SInvalidAlgorithmIdentifier);
						
						Params.A = ((CurveTag.GetField(0) as TElASN1SimpleTag).Content);
						Params.B = ((CurveTag.GetField(1) as TElASN1SimpleTag).Content);
						if (CurveTag.Count == 3)
							Params.Seed = ((CurveTag.GetField(2) as TElASN1SimpleTag).Content);
						
						CurveTag = ((Tag.GetField(1) as TElASN1ConstrainedTag));
						// The base point bytes are kept as they are. Only the order N has its
						// leading zero stripped.
						Params.Base = ((CurveTag.GetField(3) as TElASN1SimpleTag).Content);
						Params.N = StripSignByte(((CurveTag.GetField(4) as TElASN1SimpleTag).Content));

						// Fields after the fifth may be an INTEGER, stored as H, or a SEQUENCE
						// starting with an OID, stored as the hash algorithm. Any other type is an
						// error, and a later field of the same kind overwrites an earlier one.
						for( Int32 I = 5; I < CurveTag.Count; I++ )
						{
							if (CurveTag.GetField(I).CheckType((int)SBASN1.__Global.SB_ASN1_INTEGER, false))
								Params.H = SBASN1Tree.__Global.ASN1ReadInteger((CurveTag.GetField(I) as TElASN1SimpleTag));
							else if (CurveTag.GetField(I).CheckType((int)SBASN1.__Global.SB_ASN1_SEQUENCE, true))
							{
								if ((((CurveTag.GetField(I) as TElASN1ConstrainedTag)).Count > 0) && (((CurveTag.GetField(I) as TElASN1ConstrainedTag)).GetField(0).CheckType((int)SBASN1.__Global.SB_ASN1_OID, false)))
									Params.HashAlgorithm = SBUtils.Unit.GetHashAlgorithmByOID(((((CurveTag.GetField(I) as TElASN1ConstrainedTag)).GetField(0)) as TElASN1SimpleTag).Content);
							}
							else throw new EElCertificateError(__Global.SInvalidAlgorithmIdentifier);
						}
					} 
						catch
					{
						// On any failure the partly built parameters object is freed and EncParams
						// is set to the value left by FreeAndNil before the exception is rethrown,
						// so callers never get a half-filled object.
						object tmp = EncParams;
						SBUtils.Unit.FreeAndNil(ref tmp);
						EncParams = tmp as TElEncryptionParameters;
						throw;
					}
				}
				else
				if (Tag.GetField(1).CheckType((int)SBASN1.__Global.SB_ASN1_NULL, false))
					throw new EElCertificateError(__Global.SInvalidAlgorithmIdentifier);
				else
					throw new EElCertificateError(__Global.SInvalidAlgorithmIdentifier);
				break;
		}
		
		// aid is recorded only when an object was built. Cases that leave EncParams null, such as
		// DSA with no parameters, return null and record nothing.
		if (EncParams != null) EncParams.FAlgorithm = aid;
	}
	
	
	/// <summary>
	/// Removes a single leading zero byte, which DER puts in front of positive integers whose top
	/// bit is set. For example, 00 80 01 becomes 80 01.
	/// </summary>
	private static byte[] StripSignByte(byte[] IntBuf)
	{
		byte[]  Result = null;
		// Only one zero is removed: 00 00 05 becomes 00 05. An input of just 00 becomes an empty
		// array.
		if (((IntBuf != null ? IntBuf.Length : 0) > 0) && (IntBuf[0] == 0))
		{
			SBUtils.Unit.SetLength(ref Result, (IntBuf != null ? IntBuf.Length : 0) - 1);
			SBUtils.Unit.Move(IntBuf, 1, Result, 0, Result != null ? Result.Length : 0);
		}
		else
			Result = SBUtils.Unit.CloneBuffer(IntBuf);
		
		return Result;
	}
	
	
	/// <summary>
	/// Opens a Windows system certificate store by name, using the store location that matches
	/// Access. It returns IntPtr.Zero if both attempts fail.
	/// </summary>
	internal static IntPtr OpenSystemStoreByName(string Name, SBWinCertStorage.TSBStorageAccessType Access)
	{
		IntPtr Result;
		uint Flags;
		IntPtr NameStr = IntPtr.Zero;
		switch( (int)Access )
		{
			case (int)SBWinCertStorage.__Global.atCurrentService:
				Flags = 0x40000; // CERT_SYSTEM_STORE_CURRENT_SERVICE
				break;
			case (int)SBWinCertStorage.__Global.atCurrentUser:
				Flags = 0x10000; // CERT_SYSTEM_STORE_CURRENT_USER
				break;
			case (int)SBWinCertStorage.__Global.atCurrentUserGroupPolicy:
				Flags = 0x70000; // CERT_SYSTEM_STORE_CURRENT_USER_GROUP_POLICY
				break;
			case (int)SBWinCertStorage.__Global.atLocalMachine:
				Flags = 0x20000; // CERT_SYSTEM_STORE_LOCAL_MACHINE
				break;
			case (int)SBWinCertStorage.__Global.atLocalMachineEnterprise:
				Flags = 0x90000; // CERT_SYSTEM_STORE_LOCAL_MACHINE_ENTERPRISE
				break;
			case (int)SBWinCertStorage.__Global.atLocalMachineGroupPolicy:
				Flags = 0x80000; // CERT_SYSTEM_STORE_LOCAL_MACHINE_GROUP_POLICY
				break;
			case (int)SBWinCertStorage.__Global.atServices:
				Flags = 0x50000; // CERT_SYSTEM_STORE_SERVICES
				break;
			case (int)SBWinCertStorage.__Global.atUsers:
				Flags = 0x60000; // CERT_SYSTEM_STORE_USERS
				break;
			// An unknown access type passes zero as the location flags.
			default:
				Flags = 0;
				break;
		}
		// The name is copied to unmanaged UTF-16 memory for the native call. The finally block
		// frees it even when CertOpenStore throws.
		NameStr = SBUtils.Unit.StringToCoTaskMemUni(Name);
		try
		{
			// X509_ASN_ENCODING | PKCS_7_ASN_ENCODING
			Result = SBWinCrypt.__Global.CertOpenStore("System", 0x00010001, 0, 
				Flags, NameStr);
		} finally
		{
			System.Runtime.InteropServices.Marshal.FreeCoTaskMem(NameStr);
		}

		// If the store could not be opened with explicit location flags, the older
		// CertOpenSystemStore call is tried with the same name, without Access.
		if (Result == IntPtr.Zero)
			Result = SBWinCrypt.__Global.CertOpenSystemStore(0,Name);
		
		return Result;
	}

	/// <summary>
	/// Static and public, so one setting applies process-wide to every user of this class, and it
	/// is on unless changed.
	/// </summary>
	public static bool NegativeSerialWorkaround = true;
}

/// <summary>
/// Adds no members. It exposes every inherited helper and constant under the name Unit.
/// </summary>
[StructLayout(LayoutKind.Auto, CharSet=CharSet.Auto)]
public class Unit : __Global
{
}
}
