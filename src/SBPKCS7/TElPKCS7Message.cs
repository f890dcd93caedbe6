/*
 * Converts between DER PKCS#7 bytes and a list of certificates. LoadFromBuffer decodes the input
 * with SignedCms and appends a TElX509Certificate for each embedded certificate to the SignedData
 * storage. SaveToBuffer rebuilds X509Certificate2 objects from that storage and exports them as
 * PKCS#7. Neither method reads or writes ContentType or the SignedData version.
 */
using System;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using SBX509;

namespace SBPKCS7
{
	/// <summary>
	/// A PKCS#7 ContentInfo; only the certificates of a SignedData are kept.
	/// </summary>
	public class TElPKCS7Message : IDisposable
	{
		protected internal TSBPKCS7ContentType FContentType;
		protected internal TElPKCS7SignedData FSignedData;

		public TElPKCS7Message()
		{
			FSignedData = new TElPKCS7SignedData();
		}

		public virtual void Dispose()
		{
			FSignedData.Dispose();
		}

		public int LoadFromBuffer(byte[] Buffer)
		{
			SignedCms Cms = new SignedCms();
			try
			{
				Cms.Decode(Buffer);
			}
			catch (Exception)
			{
				// Malformed input gives an error code, not an exception; RaisePKCS7Error can turn
				// it into one.
				return __Global.SB_PKCS7_ERROR_INVALID_ASN_DATA;
			}
			foreach (X509Certificate2 Certificate in Cms.Certificates)
			{
				TElX509Certificate Cert = new TElX509Certificate((SBUtils.TSBComponentBase)null);
				FSignedData.FCertificates.FList.Add(Cert);
				Cert.LoadFromBuffer(Certificate.RawData);
			}
			// The storage is not cleared first, so loading twice also keeps the earlier
			// certificates.
			return 0;
		}

		/// <summary>
		/// Writes a degenerate (certificates-only) SignedData, version 1.
		/// </summary>
		public bool SaveToBuffer(ref byte[] Buffer, ref int Size)
		{
			X509Certificate2Collection Collection = new X509Certificate2Collection();
			for (int i = 0; i < FSignedData.FCertificates.Count; i++)
			{
				byte[] Der;
				FSignedData.FCertificates[i].SaveToBuffer(out Der);
				Collection.Add(X509CertificateLoader.LoadCertificate(Der));
			}
			byte[] Result = Collection.Export(X509ContentType.Pkcs7);
			if ((Buffer == null) || (Size < Result.Length) || (Buffer.Length < Result.Length))
			{
				// With a null or too small buffer, Size becomes the needed length, say 1200, so
				// the caller can allocate that much and call again.
				Size = Result.Length;
				return false;
			}
			SBUtils.__Global.Move(Result, 0, Buffer, 0, Result.Length);
			Size = Result.Length;
			return true;
		}

		public TSBPKCS7ContentType ContentType
		{
			get { return FContentType; }
			set { FContentType = value; }
		}

		public TElPKCS7SignedData SignedData
		{
			get { return FSignedData; }
		}
	}
}
