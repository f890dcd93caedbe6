/*
 * Checks CMS SignedData signatures through .NET's SignedCms, either detached over content the
 * caller supplies or enveloping with the carried content handed back. VerifyDetached and Verify
 * both go through Check, which decodes the signature, offers every certificate of CertStorage as
 * extra certificates and verifies the signature only, without building a chain.
 * IsSignatureDetached walks the ASN.1 on its own and does not verify anything.
 */
using System;
using System.Formats.Asn1;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;

namespace SBMessages
{
	/// <summary>
	/// Checks PKCS#7 SignedData signatures (.NET's SignedCms) with the certificates of the message
	/// and of CertStorage.
	/// </summary>
	public class TElMessageVerifier
	{
		/// <summary>
		/// Returned by VerifyDetached and Verify for any decoding or checking failure.
		/// </summary>
		private const int SB_MESSAGE_ERROR_INVALID_SIGNATURE = 8196;
		/// <summary>
		/// Returned by Verify when OutBuffer cannot take the content; OutSize then holds the size
		/// needed.
		/// </summary>
		private const int SB_MESSAGE_ERROR_BUFFER_TOO_SMALL = 8195;

		/// <summary>
		/// Null until set; Check then adds no extra certificates.
		/// </summary>
		protected internal SBCustomCertStorage.TElMemoryCertStorage FCertStorage;

		public TElMessageVerifier(SBUtils.TSBComponentBase Owner)
		{
		}

		/// <summary>
		/// True when the SignedData's encapContentInfo carries no eContent.
		/// </summary>
		public static bool IsSignatureDetached(byte[] Signature)
		{
			try
			{
				// Outer ContentInfo SEQUENCE; its contentType OID is read and skipped next.
				AsnReader ContentInfo = new AsnReader(Signature, AsnEncodingRules.BER).ReadSequence();
				ContentInfo.ReadObjectIdentifier();
				// The [0] EXPLICIT wrapper, then the SignedData SEQUENCE inside it; version and
				// digestAlgorithms are skipped after it.
				AsnReader SignedData = ContentInfo.ReadSequence(new Asn1Tag(TagClass.ContextSpecific, 0, true)).ReadSequence();
				SignedData.ReadInteger();
				SignedData.ReadSetOf();
				AsnReader EncapContentInfo = SignedData.ReadSequence();
				EncapContentInfo.ReadObjectIdentifier();
				// Nothing after eContentType means eContent is absent, so the content is detached.
				return !EncapContentInfo.HasData;
			}
			catch (Exception)
			{
				// Malformed input reads as not detached rather than throwing.
				return false;
			}
		}

		public int VerifyDetached(byte[] InBuffer, byte[] Signature)
		{
			// Detached mode fixes the content before Decode, so a null InBuffer is checked as
			// empty content.
			SignedCms Cms = new SignedCms(new ContentInfo(InBuffer ?? SBUtils.__Global.EmptyBuffer), true);
			return Check(Cms, Signature) ? 0 : SB_MESSAGE_ERROR_INVALID_SIGNATURE;
		}

		/// <summary>
		/// Checks an enveloping signature (InBuffer) and hands out the content it carries.
		/// </summary>
		public int Verify(byte[] InBuffer, ref byte[] OutBuffer, ref int OutSize)
		{
			// No content is given, so Decode takes the content from the message itself.
			SignedCms Cms = new SignedCms();
			if (!Check(Cms, InBuffer))
				return SB_MESSAGE_ERROR_INVALID_SIGNATURE;
			byte[] Content = Cms.ContentInfo.Content;
			// Example: 100 bytes of content with OutSize 50 return the too-small code and set
			// OutSize to 100.
			if ((OutBuffer == null) || (OutSize < Content.Length) || (OutBuffer.Length < Content.Length))
			{
				OutSize = Content.Length;
				return SB_MESSAGE_ERROR_BUFFER_TOO_SMALL;
			}
			SBUtils.__Global.Move(Content, 0, OutBuffer, 0, Content.Length);
			OutSize = Content.Length;
			return 0;
		}

		private bool Check(SignedCms Cms, byte[] Signature)
		{
			try
			{
				Cms.Decode(Signature);
				X509Certificate2Collection Extra = new X509Certificate2Collection();
				// The null test sits in the loop condition, so a missing storage simply adds
				// nothing.
				for (int i = 0; (FCertStorage != null) && (i < FCertStorage.Count); i++)
				{
					byte[] Der;
					// Each stored certificate is re-encoded as DER and loaded as a .NET
					// certificate.
					FCertStorage[i].SaveToBuffer(out Der);
					Extra.Add(X509CertificateLoader.LoadCertificate(Der));
				}
				// True checks the signature alone; the extra certificates only help locate signer
				// certificates that the message lacks.
				Cms.CheckSignature(Extra, true);
				return true;
			}
			catch (Exception)
			{
				return false;
			}
		}

		public SBCustomCertStorage.TElMemoryCertStorage CertStorage
		{
			get { return FCertStorage; }
			set { FCertStorage = value; }
		}
	}
}
