using System;
using System.Collections.Generic;
using SBX509;

namespace SBCustomCertStorage
{
	/// <summary>
	/// Keeps copies of certificates in memory; the copies are freed with the storage.
	/// </summary>
	public class TElMemoryCertStorage : IDisposable
	{
		protected internal List<TElX509Certificate> FList = new List<TElX509Certificate>();

		public TElMemoryCertStorage(SBUtils.TSBComponentBase Owner)
		{
		}

		public virtual void Dispose()
		{
			foreach (TElX509Certificate Certificate in FList)
				Certificate.Dispose();
			FList.Clear();
		}

		public void Add(TElX509Certificate Certificate, bool CopyPrivateKey)
		{
			TElX509Certificate Copy = new TElX509Certificate((SBUtils.TSBComponentBase)null);
			try
			{
				Certificate.Clone(Copy, CopyPrivateKey);
			}
			catch
			{
				Copy.Dispose();
				throw;
			}
			FList.Add(Copy);
		}

		/// <summary>
		/// Criteria bit 1 matches certificates by issuer name. Returns the index, or -1.
		/// </summary>
		public int FindFirst(TElCertificateLookup Lookup)
		{
			for (int i = 0; i < FList.Count; i++)
				if (((Lookup.Criteria & 1) == 0) || SBMessages.__Global.CompareRDN(FList[i].IssuerRDN, Lookup.IssuerRDN))
					return i;
			return -1;
		}

		public int Count
		{
			get { return FList.Count; }
		}

		public TElX509Certificate this[int Index]
		{
			get { return FList[Index]; }
		}
	}
}
