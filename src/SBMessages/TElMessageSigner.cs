/*
 * Produces PKCS#7 SignedData. Sign rebuilds the chosen certificate as a .NET certificate with its
 * private key imported from PKCS#8, signs the content with the configured digest, and copies the
 * encoding into the caller's buffer. The result is a code: 0 on success, and separate codes for no
 * signer, any signing failure, or a short buffer. A short buffer also reports the size to retry
 * with.
 */
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using SBX509;

namespace SBMessages
{
	/// <summary>
	/// Makes a PKCS#7 SignedData with the first certificate of CertStorage that has a private key.
	/// The signing itself is .NET's SignedCms.
	/// </summary>
	public class TElMessageSigner
	{
		private const int SB_MESSAGE_ERROR_NO_SIGNING_CERTIFICATE = 8193;
		private const int SB_MESSAGE_ERROR_SIGNING_FAILED = 8194;
		private const int SB_MESSAGE_ERROR_BUFFER_TOO_SMALL = 8195;
		// An (EC)DSA signature varies in length between signings, so a measured size gets this room.
		private const int SignatureSizeMargin = 16;

		protected internal SBCustomCertStorage.TElMemoryCertStorage FCertStorage;
		/// <summary>
		/// The default hash code; it is turned into a digest OID for SignedCms at signing time.
		/// </summary>
		protected internal int FHashAlgorithm = 28929;
		protected internal bool FIncludeCertificates = true;

		public TElMessageSigner(SBUtils.TSBComponentBase Owner)
		{
		}

		public int Sign(byte[] InBuffer, ref byte[] OutBuffer, ref int OutSize, bool Detached = false)
		{
			TElX509Certificate Cert = null;
			// The loop stops at the first certificate with a private key; a null CertStorage
			// leaves Cert null.
			for (int i = 0; (FCertStorage != null) && (i < FCertStorage.Count) && (Cert == null); i++)
				if (FCertStorage[i].PrivateKeyExists)
					Cert = FCertStorage[i];
			if (Cert == null)
				return SB_MESSAGE_ERROR_NO_SIGNING_CERTIFICATE;
			byte[] Result;
			try
			{
				byte[] Der;
				Cert.SaveToBuffer(out Der);
				byte[] KeyInfo = SBPKCS12.TElPKCS12Message.GetPrivateKeyInfo(Cert).GetEncoded();
				X509Certificate2 Certificate = X509CertificateLoader.LoadCertificate(Der);
				// Public key algorithm 4 loads the key as DSA, 21 as ECDSA, and any other value as
				// RSA.
				if (Cert.PublicKeyAlgorithm == 4)
				{
					DSA Key = DSA.Create();
					Key.ImportPkcs8PrivateKey(KeyInfo, out _);
					Certificate = Certificate.CopyWithPrivateKey(Key);
				}
				else if (Cert.PublicKeyAlgorithm == 21)
				{
					ECDsa Key = ECDsa.Create();
					Key.ImportPkcs8PrivateKey(KeyInfo, out _);
					Certificate = Certificate.CopyWithPrivateKey(Key);
				}
				else
				{
					RSA Key = RSA.Create();
					Key.ImportPkcs8PrivateKey(KeyInfo, out _);
					Certificate = Certificate.CopyWithPrivateKey(Key);
				}
				CmsSigner Signer = new CmsSigner(SubjectIdentifierType.IssuerAndSerialNumber, Certificate);
				Signer.DigestAlgorithm = new Oid(SBUtils.__Global.OIDToStr(SBUtils.__Global.GetOIDByHashAlgorithm(FHashAlgorithm)));
				Signer.IncludeOption = FIncludeCertificates ? X509IncludeOption.EndCertOnly : X509IncludeOption.None;
				// A null input signs empty content. With Detached set, the content is left out of
				// the output.
				SignedCms Cms = new SignedCms(new ContentInfo(InBuffer ?? SBUtils.__Global.EmptyBuffer), Detached);
				// Passing true keeps the signing silent, so it does not prompt for key access.
				Cms.ComputeSignature(Signer, true);
				Result = Cms.Encode();
			}
			catch (Exception)
			{
				// Any exception, from key import through to encoding, maps to this one code.
				return SB_MESSAGE_ERROR_SIGNING_FAILED;
			}
			// A short or missing buffer gets the size plus the margin back, so a 1500-byte result
			// asks for 1516. The signature is computed again on the retry.
			if ((OutBuffer == null) || (OutSize < Result.Length) || (OutBuffer.Length < Result.Length))
			{
				OutSize = Result.Length + SignatureSizeMargin;
				return SB_MESSAGE_ERROR_BUFFER_TOO_SMALL;
			}
			SBUtils.__Global.Move(Result, 0, OutBuffer, 0, Result.Length);
			OutSize = Result.Length;
			return 0;
		}

		public SBCustomCertStorage.TElMemoryCertStorage CertStorage
		{
			get { return FCertStorage; }
			set { FCertStorage = value; }
		}

		public int HashAlgorithm
		{
			get { return FHashAlgorithm; }
			set { FHashAlgorithm = value; }
		}

		public bool IncludeCertificates
		{
			get { return FIncludeCertificates; }
			set { FIncludeCertificates = value; }
		}
	}
}
