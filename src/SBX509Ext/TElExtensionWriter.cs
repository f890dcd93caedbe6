/*
 * Serialises a TElCertificateExtensions container to DER, one encoded Extension per included item.
 * Each item goes through WriteExtension, which asks the extension to build its fields in a fresh
 * tag. It then saves the tag with the two-pass buffer protocol and frees the tag even when saving
 * throws. WriteExtensionSubjectKeyIdentifier is public, so a caller can encode that one extension
 * alone.
 */
using System.Collections.Generic;

namespace SBX509Ext
{
	public class TElExtensionWriter
	{
		private TElCertificateExtensions FExtensions;
		private bool FCertificateExtensions;

		public TElExtensionWriter(TElCertificateExtensions Extensions, bool CertificateExtensions)
		{
			FExtensions = Extensions;
			FCertificateExtensions = CertificateExtensions;
		}

		/// <summary>
		/// Writes the SEQUENCE OF Extension: AuthorityKeyIdentifier, SubjectKeyIdentifier, then the
		/// others. Certificate extensions are the [3] EXPLICIT field of tbsCertificate; a request
		/// takes the bare SEQUENCE.
		/// </summary>
		public byte[] WriteExtensions()
		{
			List<byte[]> Items = new List<byte[]>();
			// The two identifier objects always exist; only the mask bits decide whether they are
			// written.
			if ((FExtensions.FIncluded & 1) == 1)
				Items.Add(WriteExtension(FExtensions.FAuthorityKeyIdentifier));
			if ((FExtensions.FIncluded & 2) == 2)
				Items.Add(WriteExtensionSubjectKeyIdentifier());
			foreach (TElCustomExtension Extension in FExtensions.FOtherExtensions)
				Items.Add(WriteExtension(Extension));
			// With nothing included and no other extensions, this is an empty SEQUENCE, 30 00.
			byte[] Result = SBASN1.__Global.WriteSequence(Items.ToArray());
			if (FCertificateExtensions)
				Result = SBASN1.__Global.WritePrimitive(0xA3, Result);
			return Result;
		}

		public byte[] WriteExtensionSubjectKeyIdentifier()
		{
			return WriteExtension(FExtensions.FSubjectKeyIdentifier);
		}

		private static byte[] WriteExtension(TElCustomExtension Extension)
		{
			SBASN1Tree.TElASN1ConstrainedTag Tag = new SBASN1Tree.TElASN1ConstrainedTag();
			try
			{
				Extension.SaveToTag(Tag);
				byte[] Result = null;
				int Size = 0;
				// The first pass starts with a null buffer and only reports the needed Size.
				Tag.SaveToBuffer(ref Result, ref Size);
				SBUtils.__Global.SetLength(ref Result, Size);
				// The second pass writes into the buffer, which SetLength has just sized to match.
				Tag.SaveToBuffer(ref Result, ref Size);
				return Result;
			}
			finally
			{
				object Obj = Tag;
				SBUtils.__Global.FreeAndNil(ref Obj);
			}
		}
	}
}
