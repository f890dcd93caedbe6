/*
 * Holds shared constants for CMS handling: buffer constants for policy qualifier and commitment
 * type identifiers, message texts for errors, and option flags. The texts that contain {0} take
 * one value, such as an error code, through composite string formatting. The cso values are
 * distinct powers of two, meant to be combined into one option set.
 */
using System;
using System.Runtime.InteropServices;
using SBUtils;

namespace SBCMS
{
[StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
public class __Global
{
  /// <summary>
  /// Each identifier buffer is made by casting a string to TBufferTypeConst. Being static readonly,
  /// it is fixed once the type is initialized.
  /// </summary>
  internal static readonly TBufferTypeConst SB_OID_SPQ_URI = (TBufferTypeConst)("");
  internal static readonly TBufferTypeConst SB_OID_SPQ_UNOTICE = (TBufferTypeConst)("");
  internal static readonly TBufferTypeConst SB_OID_CTI_PROOF_OF_ORIGIN = (TBufferTypeConst)("");
  internal static readonly TBufferTypeConst SB_OID_CTI_PROOF_OF_RECEIPT = (TBufferTypeConst)("");
  internal static readonly TBufferTypeConst SB_OID_CTI_PROOF_OF_DELIVERY = (TBufferTypeConst)("");
  internal static readonly TBufferTypeConst SB_OID_CTI_PROOF_OF_SENDER = (TBufferTypeConst)("");
  internal static readonly TBufferTypeConst SB_OID_CTI_PROOF_OF_APPROVAL = (TBufferTypeConst)("");
  internal static readonly TBufferTypeConst SB_OID_CTI_PROOF_OF_CREATION = (TBufferTypeConst)("");

  /// <summary>
  /// Format strings whose {0} the caller fills in; for example, error code 5 gives "Failed to load
  /// CMS message, error 5".
  /// </summary>
  internal const String SFailedToLoadCMSCode = "Failed to load CMS message, error {0}";
  internal const String SFailedToSaveCMSCode = "Failed to save CMS message, error {0}";
  internal const String SFailedToTimestampSignature = "Failed to timestamp signature (error {0})";
  internal const String SInvalidTSPCMS = "Invalid TSP CMS (error {0})";
  internal const String SUnsupportedAlgorithm = "Unsupported algorithm: {0}";
  /// <summary>
  /// None of the texts from here on has a placeholder, so they can be used as they are.
  /// </summary>
  internal const String SNoSignedData = "No signed data found";
  internal const String SNoSignedMessage = "No signed message found";
  internal const String SInvalidCountersignature = "Invalid countersignature";
  internal const String SPrivateKeyNotFound = "Private key not found";
  internal const String SCannotSaveToSourceStream = "Cannot save message to source stream";
  internal const String SInvalidSignerID = "Invalid signer identifier";
  internal const String SInvalidOtherHash = "Invalid other hash";
  internal const String SInvalidSignaturePolicy = "Invalid signature policy";
  internal const String SInvalidPolicyQualifier = "Invalid policy qualifier";
  internal const String SInvalidContentHints = "Invalid content hints";
  internal const String SInvalidContentReference = "Invalid content reference";
  internal const String SInvalidSignerLocation = "Invalid signer location";
  internal const String SInvalidCertificateRefs = "Invalid certificate references";
  internal const String SInvalidRevocationRefs = "Invalid revocation references";
  internal const String SInvalidCRLValidatedID = "Invalid CRL validated ID";
  internal const String SInvalidCRLIdentifier = "Invalid CRL Identifier";
  internal const String SInvalidResponsesID = "Invalid OCSP responses ID";
  internal const String SInvalidOCSPIdentifier = "Invalid OCSP Identifier";
  internal const String SInvalidTimestampType = "Invalid timestamp type";
  internal const String SInvalidSigningCertificate = "Invalid signing certificate";
  internal const String SIncompleteChain = "Certificate chain is not complete";
  internal const String SInvalidRevocationValues = "Invalid revocation values";
  internal const String SInvalidMessageImprint = "Invalid message imprint";
  internal const String SCancelledByUser = "Cancelled by user";
  internal const String SESSCertIDSupportsSHA1Only = "ESSCertID type supports only SHA1 hash algorithm";
  internal const String SInvalidHashValue = "Invalid hash value";
  internal const String SUnknownElementInSignatureChain = "Unknown element in signature chain";
  internal const String SBadChain = "Bad certificate chain";
  internal const String SUnexpectedEndOfData = "Unexpected end of data";
  internal const String SInvalidHashAlgorithm = "Invalid hash algorithm";
  internal const String SInternalError = "Internal error";
  
  /// <summary>
  /// The flags combine with bitwise OR and are tested with AND. For example, 1 | 2 | 4 = 7 selects
  /// message digests, signing time and content type together.
  /// </summary>
  public const Int32 csoInsertMessageDigests = 1;
	public const Int32 csoInsertSigningTime = 2;
	public const Int32 csoInsertContentType = 4;
	public const Int32 csoUseGeneralizedTimeFormat = 8;
	/// <summary>
	/// The two certificate flags are separate bits, 16 and 32, so the certificate can go into the
	/// message, into the attributes, or into both (48).
	/// </summary>
	public const Int32 csoIncludeCertToMessage = 16;
	public const Int32 csoIncludeCertToAttributes = 32;
	public const Int32 csoImzagerMIMCompatibility = 64;
  
}
}
