/*
 * Holds the to-be-signed fields of an X.509 certificate and owns the objects it creates. The
 * constructor allocates the issuer and subject lists and the public key info, leaves the signature
 * objects null and sets version 3. Clear returns to that state while keeping the same lists and
 * key info. Dispose frees the lists, the key info and any signature objects.
 */
using SBAlgorithmIdentifier;
using SBStringList;

namespace SBX509
{
	public class TElTBSCertificate : SBUtils.TSBDisposableBase
    {
		internal byte FVersion;

		internal byte[] FSerialNumber;

		internal TElEncryptionParameters FSignature;

		internal TElAlgorithmIdentifier FSignatureIdentifier;

		internal TValidity Validity;

		internal TElStringList FIssuer;

		internal TElStringList FSubject;

		internal TElSubjectPublicKeyInfo FSubjectPublicKeyInfo;

		internal byte[] FIssuerUniqueID;

		internal byte[] FSubjectUniqueID;


		protected override void Dispose(bool Disposing)
		{
			if (IsDisposed)
				return;
			
			try 
			{
				if (Disposing) 
				{
					// FreeAndNil takes an object by reference, so each field is passed through Obj
					// and then read back, which leaves the field null.
					object Obj = FIssuer;
					SBUtils.__Global.FreeAndNil(ref Obj);
					FIssuer = Obj as TElStringList;
					Obj = FSubject;
					SBUtils.__Global.FreeAndNil(ref Obj);
					FSubject = Obj as TElStringList;
					Obj = FSubjectPublicKeyInfo;
					SBUtils.__Global.FreeAndNil(ref Obj);
					FSubjectPublicKeyInfo = Obj as TElSubjectPublicKeyInfo;
					// The signature objects start null in the constructor, so they are freed only
					// when set.
					if (FSignature != null)
					{
						Obj = FSignature;
						SBUtils.__Global.FreeAndNil(ref Obj);
						FSignature = Obj as TElEncryptionParameters;
					}
					if (FSignatureIdentifier != null)
					{
						Obj = FSignatureIdentifier;
						SBUtils.__Global.FreeAndNil(ref Obj);
						FSignatureIdentifier = Obj as TElAlgorithmIdentifier;
					}
				}
			}
			finally 
			{
				// Runs in finally so the base disposal still happens if freeing a member throws.
				base.Dispose(Disposing);
			}
		}

		public TElTBSCertificate() 
		{
			FIssuer = new SBStringList.TElStringList();
			FSubject = new SBStringList.TElStringList();
			FSubjectPublicKeyInfo = new TElSubjectPublicKeyInfo();
			FSignature = null;
			FSignatureIdentifier = null;
			FVersion = 3;
		}

		public void Clear() 
		{
			FIssuer.Clear();
			FSubject.Clear();
			FVersion = 3;
			// The serial number and both unique IDs are set to length zero.
			SBUtils.__Global.SetLength(ref FSerialNumber, 0);
			object Obj;
			if (FSignature != null)
			{
				Obj = FSignature;
				SBUtils.__Global.FreeAndNil(ref Obj);
				FSignature = Obj as TElEncryptionParameters;
			}
			if (FSignatureIdentifier != null)
			{
				Obj = FSignatureIdentifier;
				SBUtils.__Global.FreeAndNil(ref Obj);
				FSignatureIdentifier = Obj as TElAlgorithmIdentifier;
			}
			FSubjectPublicKeyInfo.Clear();
			SBUtils.__Global.SetLength(ref FIssuerUniqueID, 0);
			SBUtils.__Global.SetLength(ref FSubjectUniqueID, 0);
		}
	}
}
