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
			if (Tag.TagId != 48 || Tag.Count < 1 || Tag.Count > 2 || !Tag.GetField(0).IsConstrained)
			{
				throw (EElCMSError)(new EElCMSError("Invalid CRL validated ID"));
			}
			FCRLHash.LoadFromTag((object)Tag.GetField(0) as SBASN1Tree.TElASN1ConstrainedTag);
			if (Tag.Count > 1 && Tag.GetField(1).CheckType(48, true))
			{
				FCRLIdentifier.LoadFromTag((object)Tag.GetField(1) as SBASN1Tree.TElASN1ConstrainedTag);
			}
		}

		protected internal void SaveToTag(SBASN1Tree.TElASN1ConstrainedTag Tag)
		{
			Tag.TagId = 48;
			SBASN1Tree.TElASN1ConstrainedTag Tag2 = null;
			Tag2 = (object)Tag.GetField(Tag.AddField(true)) as SBASN1Tree.TElASN1ConstrainedTag;
			FCRLHash.SaveToTag(Tag2);
			if (FCRLIdentifier.FIssuer.Count > 0)
			{
				Tag2 = (object)Tag.GetField(Tag.AddField(true)) as SBASN1Tree.TElASN1ConstrainedTag;
				FCRLIdentifier.SaveToTag(Tag2);
			}
		}

		protected override void Dispose(bool Disposing)
		{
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
			int num = default(int);
			num = HashAlgorithm;
			FCRLHash.FHashAlgorithm = num;
			FCRLHash.FHashAlgorithmParams = SBUtils.__Global.EmptyBuffer;
			int num2 = 0;
			byte[] array = default(byte[]);
			CRL.SaveToBuffer(ref array, ref num2);
			SBUtils.__Global.SetLength(ref array, num2);
			CRL.SaveToBuffer(ref array, ref num2);
			SBHashFunction.TElHashFunction tElHashFunction = new SBHashFunction.TElHashFunction(num, (SBCryptoProv.TElCustomCryptoProvider)null);
			try
			{
				tElHashFunction.Update(array, 0, num2);
				FCRLHash.FHashValue = tElHashFunction.Finish();
			}
			finally
			{
				object obj = tElHashFunction;
				SBUtils.__Global.FreeAndNil(ref obj);
				tElHashFunction = obj as SBHashFunction.TElHashFunction;
			}
			FCRLIdentifier.FIssuer.Assign(CRL.Issuer);
			FCRLIdentifier.FTime = CRL.ThisUpdate;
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
				int Position = 0;
				byte[] Buffer = default(byte[]);
				CRL.SaveToBuffer(ref Buffer, ref Position);
				SBUtils.__Global.SetLength(ref Buffer, Position);
				CRL.SaveToBuffer(ref Buffer, ref Position);
				SBHashFunction.TElHashFunction tElHashFunction = new SBHashFunction.TElHashFunction(FCRLHash.FHashAlgorithm, (SBCryptoProv.TElCustomCryptoProvider)null);
				byte[] array;
				try
				{
					tElHashFunction.Update(Buffer, 0, Position);
					array = tElHashFunction.Finish();
				}
				finally
				{
					object obj = tElHashFunction;
					SBUtils.__Global.FreeAndNil(ref obj);
					tElHashFunction = obj as SBHashFunction.TElHashFunction;
				}
				result = (SBUtils.__Global.CompareContent(array, FCRLHash.FHashValue) && FCRLIdentifier.FTime == CRL.ThisUpdate);
			}
			catch
			{
			}
			return result;
		}

		public TElCMSHash CRLHash => FCRLHash;

		public TElCMSCRLIdentifier CRLIdentifier => FCRLIdentifier;
	}
}
