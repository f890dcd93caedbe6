/*
 * Holds a fixed SubjectKeyIdentifier object and a fixed AuthorityKeyIdentifier object, both
 * created once with the container, plus a list of all other extensions. The reader fills the two
 * objects, sets mask bits for them and adds the rest to the list. The writer then emits the fixed
 * objects only when their bits are set, followed by the list. ClearExtensions clears the two
 * objects in place instead of replacing them.
 */
using System.Collections.Generic;

namespace SBX509Ext
{
	/// <summary>
	/// The extensions of a certificate or request. Included bit 1 marks AuthorityKeyIdentifier and
	/// bit 2 SubjectKeyIdentifier; other extensions are kept as they were read.
	/// </summary>
	public class TElCertificateExtensions : SBUtils.TSBDisposableBase
	{
		protected internal int FIncluded;
		protected internal TElSubjectKeyIdentifierExtension FSubjectKeyIdentifier;
		protected internal TElAuthorityKeyIdentifierExtension FAuthorityKeyIdentifier;
		protected internal List<TElCustomExtension> FOtherExtensions;

		public TElCertificateExtensions()
		{
			FSubjectKeyIdentifier = new TElSubjectKeyIdentifierExtension();
			FAuthorityKeyIdentifier = new TElAuthorityKeyIdentifierExtension();
			FOtherExtensions = new List<TElCustomExtension>();
		}

		public void ClearExtensions()
		{
			// Zeroing the mask makes the writer skip both identifier objects, even though they
			// still exist.
			FIncluded = 0;
			FSubjectKeyIdentifier.Clear();
			FAuthorityKeyIdentifier.Clear();
			FOtherExtensions.Clear();
		}

		public int Included
		{
			get { return FIncluded; }
			// The value is not checked; the writer only ever tests bits 1 and 2.
			set { FIncluded = value; }
		}

		public int OtherCount
		{
			get { return FOtherExtensions.Count; }
		}

		public TElSubjectKeyIdentifierExtension SubjectKeyIdentifier
		{
			get { return FSubjectKeyIdentifier; }
		}

		public TElAuthorityKeyIdentifierExtension AuthorityKeyIdentifier
		{
			get { return FAuthorityKeyIdentifier; }
		}
	}
}
