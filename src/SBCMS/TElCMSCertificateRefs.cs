/*
 * Holds the certificate identifiers for the CMS certificate-references attribute and converts them
 * to and from its encoded value. Add, Remove and Clear set FRecalculateValue. When that flag is
 * set, GetValue rebuilds a SEQUENCE from the list; otherwise it returns a copy of the cached
 * FValue. SetValue clears the list, parses the bytes and loads one identifier per element of the
 * outer SEQUENCE. Both directions call SaveToBuffer twice: a probe with size 0, then the real
 * write.
 */
using static SBASN1.__Global;

namespace SBCMS
{
	public class TElCMSCertificateRefs : TElCMSProperty
	{
		
		/// <summary>
		/// Holds the TElCMSSignerIdentifier objects created by Add; Dispose(true) clears it and
		/// then frees it.
		/// </summary>
		protected internal System.Collections.ArrayList FList;
		
		
		protected internal override byte[]  GetObjectID()
		{
			byte[]  Result = null;
			
			Result = SBConstants.__Global.SB_OID_CERTIFICATE_REFS;
			return Result;
		}
		
		
		protected internal override byte[]  GetValue()
		{
			byte[]  Result = null;
			
			if ( FRecalculateValue )
			{
				SBASN1Tree.TElASN1ConstrainedTag Tag = default(SBASN1Tree.TElASN1ConstrainedTag);
				SBASN1Tree.TElASN1SimpleTag SimpleTag;
				int i;
				int Len;
				Tag = new SBASN1Tree.TElASN1ConstrainedTag();
				try
				{
					// Each reference is written headerless so its own saved encoding becomes the
					// element bytes.
					Tag.TagId = SB_ASN1_SEQUENCE;
					for ( i = 0; (i <= (GetCertIDCount() - 1)); i++ )
					{
						SimpleTag = Tag.GetField(Tag.AddField(false)) as SBASN1Tree.TElASN1SimpleTag;
						SimpleTag.WriteHeader = false;
						// Each entry's type is set to the other-cert-ID form before Save is
						// called, so every element is encoded in that form.
						GetCertIDs(i).SignerIdentifierType = TSBCMSSignerIdentifierType.sitOtherCertID;
						SimpleTag.Content = GetCertIDs(i).Save();
					}
					// The first call with Len 0 only reports the needed size; the second writes
					// into a buffer of that size.
					Len = 0;
					Tag.SaveToBuffer(ref Result,ref Len);
					SBUtils.__Global.SetLength(ref Result, Len);
					Tag.SaveToBuffer(ref Result,ref Len);
					SBUtils.__Global.SetLength(ref Result, Len);
				}
				finally
				{
					object TempObj = Tag;
					SBUtils.__Global.FreeAndNil(ref TempObj);
					Tag = TempObj as SBASN1Tree.TElASN1ConstrainedTag;
				}
				// FValue receives its own copy, so callers can change the returned array without
				// altering the cache.
				FValue = SBUtils.__Global.CloneBuffer(Result);
			}
			else
				Result = SBUtils.__Global.CloneBuffer(FValue);
			return Result;
		}
		
		protected internal override void  SetValue(byte[]  Value)
		{
			SBASN1Tree.TElASN1ConstrainedTag Tag;
			SBASN1Tree.TElASN1ConstrainedTag SubTag;
			int i;
			int I;
			byte[] Data = null;
			
			Clear();
			base.SetValue(Value);
			Tag = new SBASN1Tree.TElASN1ConstrainedTag();
			try
			{
				if ( ! Tag.LoadFromBuffer(Value) )
					throw new EElCMSError("Invalid certificate references");
				// Accepts exactly one top-level element that is a SEQUENCE. Zero elements, several
				// elements or any other type throw.
				if ( (Tag.Count == 1) ? ! Tag.GetField(0).CheckType(SB_ASN1_SEQUENCE,true) : true )
					throw new EElCMSError("Invalid certificate references");
				SubTag = Tag.GetField(0) as SBASN1Tree.TElASN1ConstrainedTag;
				for ( i = 0; (i <= (SubTag.Count - 1)); i++ )
				{
					int J = 0;
					// Each element is re-encoded into its own buffer with the probe-then-write
					// pattern, so Load receives that element's complete bytes.
					SubTag.GetField(i).SaveToBuffer(ref Data,ref J);
					SBUtils.__Global.SetLength(ref Data, J);
					SubTag.GetField(i).SaveToBuffer(ref Data,ref J);
					SBUtils.__Global.SetLength(ref Data, J);
					I = Add();
					
					try
					{
						this[I].SignerIdentifierType = TSBCMSSignerIdentifierType.sitOtherCertID;
						this[I].Load(Data);
					}
					catch
					{
						// An element that fails to load is removed, so the list keeps only entries
						// that parsed.
						Remove(I);
					}
				}
			}
			finally
			{
				object TempObj = Tag;
				SBUtils.__Global.FreeAndNil(ref TempObj);
				Tag = TempObj as SBASN1Tree.TElASN1ConstrainedTag;
			}
			// This is set last because Clear and Add set it to true. Leaving it false makes
			// GetValue return the cached FValue instead of re-encoding the list.
			FRecalculateValue = false;
		}
		
		[System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
		public TElCMSSignerIdentifier GetCertIDs(int Index)
		{
			return FList[Index] as TElCMSSignerIdentifier;
		}
		
		
		protected internal int GetCertIDCount()
		{
			return FList.Count;
		}
		
		protected override void  Dispose(bool Disposing)
		{
			if ( ! IsDisposed )
			{
				try
				{
					if ( Disposing )
					{
						Clear();
						object TempObj = FList;
						SBUtils.__Global.FreeAndNil(ref TempObj);
						FList = TempObj as System.Collections.ArrayList;
					}
				}
				finally
				{
					base.Dispose(Disposing);
				}
			}
		}
		
		public TElCMSCertificateRefs() : base()
		{
			FList = new System.Collections.ArrayList();
		}
		
		/// <summary>
		/// Appends an empty identifier and returns its index; the caller fills it in through the
		/// indexer.
		/// </summary>
		public int Add()
		{
			int Result;
			
			Result = FList.Add(new TElCMSSignerIdentifier());
			FRecalculateValue = true;
			return Result;
		}
		
		public void  Remove(int Index)
		{
			FList.RemoveAt(Index);
			FRecalculateValue = true;
		}
		
		public void  Clear()
		{
			FList.Clear();
			FRecalculateValue = true;
		}
		[System.Runtime.CompilerServices.IndexerName("CertIDs")]
		public TElCMSSignerIdentifier this[int Index]
		{
			get
			{
				return GetCertIDs(Index);
			}
			
		}
		
		public int CertIDCount
		{
			get
			{
				return GetCertIDCount();
			}
			
		}
	}
}
