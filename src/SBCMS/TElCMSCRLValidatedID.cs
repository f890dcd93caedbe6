/*
 * Represents a CRL reference made of a hash of the encoded CRL and an identifier holding issuer,
 * time and number. The instance owns one hash object and one identifier object, creates them in
 * the constructor and frees them in Dispose. Import fills both from a CRL. LoadFromTag and
 * SaveToTag move them to and from an ASN.1 SEQUENCE. CRLMatches re-hashes a CRL with the stored
 * algorithm and checks it against the stored hash and time.
 */
using SBUtils;
using System.Runtime.InteropServices;

namespace SBCMS
{
	[StructLayout(LayoutKind.Auto, CharSet=CharSet.Auto)]
	public class TElCMSCRLValidatedID : TSBDisposableBase
	{
		protected internal TElCMSHash FCRLHash;
		protected internal TElCMSCRLIdentifier FCRLIdentifier;
		protected internal void LoadFromTag(SBASN1Tree.TElASN1ConstrainedTag Tag)
		{
			// Input must be a SEQUENCE (tag 48) of one or two fields whose first field is
			// constructed; any other shape throws.
			if (Tag.TagId != 48 || Tag.Count < 1 || Tag.Count > 2 || !Tag.GetField(0).IsConstrained)
			{
				throw new EElCMSError("Invalid CRL validated ID");
			}
			FCRLHash.LoadFromTag(Tag.GetField(0) as SBASN1Tree.TElASN1ConstrainedTag);
			// A second field that is not a constructed SEQUENCE is skipped silently, and the
			// identifier keeps its previous content.
			if (Tag.Count > 1 && Tag.GetField(1).CheckType(48, true))
			{
				FCRLIdentifier.LoadFromTag(Tag.GetField(1) as SBASN1Tree.TElASN1ConstrainedTag);
			}
		}

		protected internal void SaveToTag(SBASN1Tree.TElASN1ConstrainedTag Tag)
		{
			Tag.TagId = 48;
			SBASN1Tree.TElASN1ConstrainedTag Tag2 = null;
			Tag2 = Tag.GetField(Tag.AddField(true)) as SBASN1Tree.TElASN1ConstrainedTag;
			FCRLHash.SaveToTag(Tag2);
			// The identifier is written only when its issuer has entries, so a CRL with an empty
			// issuer yields a SEQUENCE holding just the hash.
			if (FCRLIdentifier.FIssuer.Count > 0)
			{
				Tag2 = Tag.GetField(Tag.AddField(true)) as SBASN1Tree.TElASN1ConstrainedTag;
				FCRLIdentifier.SaveToTag(Tag2);
			}
		}

		protected override void Dispose(bool Disposing)
		{
			// Repeated Dispose calls return here, and base.Dispose runs in finally even if freeing
			// a member throws.
			if (IsDisposed)
			{
				return;
			}
			try
			{
				if (Disposing)
				{
					object obj = FCRLHash;
					SBUtils.__Global.FreeAndNil(ref obj);
					FCRLHash = obj as TElCMSHash;
					object obj2 = FCRLIdentifier;
					SBUtils.__Global.FreeAndNil(ref obj2);
					FCRLIdentifier = obj2 as TElCMSCRLIdentifier;
				}
			}
			finally
			{
				base.Dispose(Disposing);
			}
		}

		public void Import(SBCRL.TElCertificateRevocationList CRL, [DefaultParameterValue((short)28929)] int HashAlgorithm)
		{
			FCRLHash.FHashAlgorithm = HashAlgorithm;
			FCRLHash.FHashAlgorithmParams = SBUtils.__Global.EmptyBuffer;
			int Size = 0;
			byte[] Buffer = default(byte[]);
			// The first call's Size sets the buffer length, the second call writes the encoding
			// into it, and exactly Size bytes are hashed.
			CRL.SaveToBuffer(ref Buffer, ref Size);
			SBUtils.__Global.SetLength(ref Buffer, Size);
			CRL.SaveToBuffer(ref Buffer, ref Size);
			SBHashFunction.TElHashFunction HashFunction = new SBHashFunction.TElHashFunction(HashAlgorithm, (SBCryptoProv.TElCustomCryptoProvider)null);
			try
			{
				HashFunction.Update(Buffer, 0, Size);
				FCRLHash.FHashValue = HashFunction.Finish();
			}
			finally
			{
				object obj = HashFunction;
				SBUtils.__Global.FreeAndNil(ref obj);
				HashFunction = obj as SBHashFunction.TElHashFunction;
			}
			FCRLIdentifier.FIssuer.Assign(CRL.Issuer);
			FCRLIdentifier.FTime = CRL.ThisUpdate;
			// Number is set to -1 rather than taken from the CRL.
			FCRLIdentifier.FNumber = -1;
		}

		public TElCMSCRLValidatedID()
			: base()
		{
			FCRLHash = new TElCMSHash();
			FCRLIdentifier = new TElCMSCRLIdentifier();
		}

		public bool CRLMatches(SBCRL.TElCertificateRevocationList CRL)
		{
			bool result = false;
			try
			{
				int Size = 0;
				byte[] Buffer = default(byte[]);
				CRL.SaveToBuffer(ref Buffer, ref Size);
				SBUtils.__Global.SetLength(ref Buffer, Size);
				CRL.SaveToBuffer(ref Buffer, ref Size);
				SBHashFunction.TElHashFunction HashFunction = new SBHashFunction.TElHashFunction(FCRLHash.FHashAlgorithm, (SBCryptoProv.TElCustomCryptoProvider)null);
				byte[] Hash;
				try
				{
					HashFunction.Update(Buffer, 0, Size);
					Hash = HashFunction.Finish();
				}
				finally
				{
					object obj = HashFunction;
					SBUtils.__Global.FreeAndNil(ref obj);
					HashFunction = obj as SBHashFunction.TElHashFunction;
				}
				// Issuer and number are not compared, and any exception during encoding or hashing
				// leaves the result false.
				result = (SBUtils.__Global.CompareContent(Hash, FCRLHash.FHashValue) && FCRLIdentifier.FTime == CRL.ThisUpdate);
			}
			catch
			{
			}
			return result;
		}

		/// <summary>
		/// Both exposed objects stay owned by this instance and are freed by its Dispose.
		/// </summary>
		public TElCMSHash CRLHash => FCRLHash;

		public TElCMSCRLIdentifier CRLIdentifier => FCRLIdentifier;
	}
}
