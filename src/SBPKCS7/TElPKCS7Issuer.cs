/*
 * Holds a PKCS#7 certificate reference: an issuer name with serial number, or a subject key
 * identifier, with IssuerType saying which form applies; a new instance starts in the
 * issuer-and-serial form.
 */
namespace SBPKCS7
{
	using System;
	using System.Runtime.InteropServices;

	using SBRDN;

	[StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
	public class TElPKCS7Issuer : IDisposable
	{
		protected internal TElRelativeDistinguishedName FIssuer;
		protected internal byte[] FSerialNumber;
		protected internal byte[] FSubjectKeyIdentifier;
		protected internal TSBPKCS7IssuerType FIssuerType;
		protected internal bool FDisposed;



		public TElPKCS7Issuer()
		{
			FIssuer = new TElRelativeDistinguishedName();
			FDisposed = false;
			FIssuerType = TSBPKCS7IssuerType.itIssuerAndSerialNumber;
		}

		/// <summary>
		/// FDisposed makes repeated calls do nothing; only FIssuer is freed.
		/// </summary>
		public virtual void Dispose()
		{
			if (!FDisposed)
			{
				object TempObject = FIssuer;
				SBUtils.__Global.FreeAndNil(ref TempObject);
				FIssuer = TempObject as TElRelativeDistinguishedName;
				FDisposed = true;
			}
		}

		/// <summary>
		/// Both byte arrays are shared with Source by reference, while the name is assigned into
		/// this object's own FIssuer instance; Source must not be null.
		/// </summary>
		public void Assign(TElPKCS7Issuer Source)
		{
			FSerialNumber = Source.FSerialNumber;
			FIssuer.Assign(Source.FIssuer);
			FIssuerType = Source.IssuerType;
			FSubjectKeyIdentifier = Source.SubjectKeyIdentifier;
		}

		public TElRelativeDistinguishedName Issuer
		{
			get
			{
				return FIssuer;
			}
		}

		public byte[] SerialNumber
		{
			get
			{
				return FSerialNumber;
			}
			set
			{
				FSerialNumber = value;
			}
		}

		public byte[] SubjectKeyIdentifier
		{
			get
			{
				return FSubjectKeyIdentifier;
			}
			set
			{
				FSubjectKeyIdentifier = value;
			}
		}

		public TSBPKCS7IssuerType IssuerType
		{
			get
			{
				return FIssuerType;
			}
			set
			{
				FIssuerType = value;
			}
		}
	}
}
