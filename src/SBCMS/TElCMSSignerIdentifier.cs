/*
 * Converts a certificate identifier to and from DER: a SEQUENCE holding the certificate hash and,
 * optionally, the issuer and serial as an opaque encoded SEQUENCE. Encoding of the hash part is
 * handed to TElCMSHash, except for SHA-1 without parameters, which is written and read in the
 * short form. Save and Load each build a temporary ASN.1 tree and free it in finally.
 * SignerIdentifierType plays no part in the encoding.
 */
using static SBASN1.__Global;

namespace SBCMS
{
	public enum TSBCMSSignerIdentifierType
	{
		sitOtherCertID
	}

	/// <summary>
	/// Identifies a certificate as an OtherCertID (RFC 5126): its hash and, optionally, the
	/// issuer and serial number, which are kept as encoded.
	/// </summary>
	public class TElCMSSignerIdentifier
	{
		protected internal TSBCMSSignerIdentifierType FSignerIdentifierType;
		protected internal TElCMSHash FHash;
		protected internal byte[] FIssuerSerial;

		public TElCMSSignerIdentifier()
		{
			FHash = new TElCMSHash();
			FIssuerSerial = SBUtils.__Global.EmptyBuffer;
		}

		/// <summary>
		/// A SHA-1 hash takes the short form, a bare OCTET STRING; other hashes carry their
		/// algorithm.
		/// </summary>
		public byte[] Save()
		{
			byte[] Result = null;
			SBASN1Tree.TElASN1ConstrainedTag Tag = new SBASN1Tree.TElASN1ConstrainedTag();
			try
			{
				Tag.TagId = SB_ASN1_SEQUENCE;
				// Example: any other hash, or SHA-1 with stored parameters, takes the full form.
				// Load reads a bare OCTET STRING back as SHA-1 with empty parameters, so the round
				// trip keeps the same form.
				if (FHash.FHashAlgorithm == SBConstants.__Global.SB_ALGORITHM_DGST_SHA1 && (FHash.FHashAlgorithmParams == null || FHash.FHashAlgorithmParams.Length == 0))
				{
					SBASN1Tree.TElASN1SimpleTag Hash = (SBASN1Tree.TElASN1SimpleTag)Tag.GetField(Tag.AddField(false));
					Hash.TagId = SB_ASN1_OCTETSTRING;
					Hash.Content = FHash.FHashValue;
				}
				else
					FHash.SaveToTag((SBASN1Tree.TElASN1ConstrainedTag)Tag.GetField(Tag.AddField(true)));
				// The stored issuer-serial bytes already include their tag, so they are written
				// without a new header.
				if (FIssuerSerial.Length > 0)
				{
					SBASN1Tree.TElASN1SimpleTag IssuerSerial = (SBASN1Tree.TElASN1SimpleTag)Tag.GetField(Tag.AddField(false));
					IssuerSerial.WriteHeader = false;
					IssuerSerial.Content = FIssuerSerial;
				}
				// The first call measures the encoding. After the resize, the second call writes
				// it.
				int Size = 0;
				Tag.SaveToBuffer(ref Result, ref Size);
				SBUtils.__Global.SetLength(ref Result, Size);
				Tag.SaveToBuffer(ref Result, ref Size);
			}
			finally
			{
				// The tree is freed in finally, so it is released even when encoding throws.
				object TempObj = Tag;
				SBUtils.__Global.FreeAndNil(ref TempObj);
			}
			return Result;
		}

		public void Load(byte[] Data)
		{
			SBASN1Tree.TElASN1ConstrainedTag Tag = new SBASN1Tree.TElASN1ConstrainedTag();
			try
			{
				// The decoded tree's top level must hold exactly one element, and that element
				// must be a SEQUENCE.
				if (!Tag.LoadFromBuffer(Data) || Tag.Count != 1 || !Tag.GetField(0).CheckType(SB_ASN1_SEQUENCE, true))
					throw new EElCMSError(__Global.SInvalidSignerID);
				SBASN1Tree.TElASN1ConstrainedTag Seq = (SBASN1Tree.TElASN1ConstrainedTag)Tag.GetField(0);
				// Only one field may follow the hash, and it must be a SEQUENCE.
				if (Seq.Count < 1 || Seq.Count > 2 || (Seq.Count == 2 && !Seq.GetField(1).CheckType(SB_ASN1_SEQUENCE, true)))
					throw new EElCMSError(__Global.SInvalidSignerID);
				if (Seq.GetField(0).CheckType(SB_ASN1_OCTETSTRING, false))
				{
					FHash.FHashAlgorithm = SBConstants.__Global.SB_ALGORITHM_DGST_SHA1;
					FHash.FHashAlgorithmParams = SBUtils.__Global.EmptyBuffer;
					FHash.FHashValue = ((SBASN1Tree.TElASN1SimpleTag)Seq.GetField(0)).Content;
				}
				else if (Seq.GetField(0).CheckType(SB_ASN1_SEQUENCE, true))
					FHash.LoadFromTag((SBASN1Tree.TElASN1ConstrainedTag)Seq.GetField(0));
				else
					throw new EElCMSError(__Global.SInvalidSignerID);
				// Cleared before the optional field is read, so data without an issuer-serial part
				// drops any earlier value.
				FIssuerSerial = SBUtils.__Global.EmptyBuffer;
				if (Seq.Count == 2)
				{
					int Size = 0;
					// Two-pass encoding keeps the whole element, tag included, for Save to write
					// back unchanged.
					Seq.GetField(1).SaveToBuffer(ref FIssuerSerial, ref Size);
					SBUtils.__Global.SetLength(ref FIssuerSerial, Size);
					Seq.GetField(1).SaveToBuffer(ref FIssuerSerial, ref Size);
				}
			}
			finally
			{
				object TempObj = Tag;
				SBUtils.__Global.FreeAndNil(ref TempObj);
			}
		}

		public TSBCMSSignerIdentifierType SignerIdentifierType
		{
			get { return FSignerIdentifierType; }
			set { FSignerIdentifierType = value; }
		}
	}
}
