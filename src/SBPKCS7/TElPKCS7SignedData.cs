/*
 * Holds a version number and an in-memory certificate storage. TElPKCS7Message fills the storage
 * on load and reads it on save, and Dispose releases it.
 */
using System;

namespace SBPKCS7
{
	public class TElPKCS7SignedData : IDisposable
	{
		protected internal int FVersion;
		protected internal SBCustomCertStorage.TElMemoryCertStorage FCertificates;

		public TElPKCS7SignedData()
		{
			FCertificates = new SBCustomCertStorage.TElMemoryCertStorage(null);
		}

		public virtual void Dispose()
		{
			FCertificates.Dispose();
		}

		public int Version
		{
			get { return FVersion; }
			set { FVersion = value; }
		}

		public SBCustomCertStorage.TElMemoryCertStorage Certificates
		{
			get { return FCertificates; }
		}
	}
}
