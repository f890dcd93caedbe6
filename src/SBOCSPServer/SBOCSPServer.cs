using System;

namespace SBOCSPServer
{
	[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto, CharSet = System.Runtime.InteropServices.CharSet.Auto)]
	public sealed class __Global // Global functions
	{
		public const int osoIncludeVersion = 1;

		private __Global()
		{
		}

		internal static byte[] WriteNonce(byte[] value)
		{
			byte[] ReturnValue;
			byte[][] Elements = default(byte[][]);
			SBUtils.__Global.SetLength(ref Elements, 2);
			// The nonce is an OID-plus-octet-string pair, then wrapped once more in an outer
			// SEQUENCE so the result is a one-element list holding that pair.
			Elements[0] = SBASN1.__Global.WriteOID((byte[])SBOCSPCommon.__Global.SB_OCSP_OID_NONCE);
			Elements[1] = SBASN1.__Global.WriteOctetString(value);
			ReturnValue = SBASN1.__Global.WriteSequence(Elements);
			// Elements is reused for the outer wrapper; shrinking it to one slot drops the octet
			// string so only the inner sequence is written.
			SBUtils.__Global.SetLength(ref Elements, 1);
			Elements[0] = ReturnValue;
			return SBASN1.__Global.WriteSequence(Elements);
		}

		internal static byte[] WriteName(SBRDN.TElRelativeDistinguishedName n)
		{
			SBASN1Tree.TElASN1ConstrainedTag ASN1 = new SBASN1Tree.TElASN1ConstrainedTag();
			int Size;
			byte[] Buffer = default(byte[]);
			try
			{
				n.SaveToTag(ASN1);
				// SaveToBuffer is called twice: first with Size 0 to learn the needed length, then
				// again into a buffer of that length. The second SetLength trims to the size
				// actually written.
				Size = 0;
				ASN1.SaveToBuffer(ref Buffer, ref Size);
				SBUtils.__Global.SetLength(ref Buffer, Size);
				ASN1.SaveToBuffer(ref Buffer, ref Size);
				SBUtils.__Global.SetLength(ref Buffer, Size);
			}
			finally
			{
				object TempObject = ASN1;
				SBUtils.__Global.FreeAndNil(ref TempObject);
				ASN1 = TempObject as SBASN1Tree.TElASN1ConstrainedTag;
			}
			return Buffer;
		}

		internal static byte[] WriteResponse(int rs, byte[] b)
		{
			byte[][] Elements = default(byte[][]);
			SBUtils.__Global.SetLength(ref Elements, 2);
			byte[] ResponseStatus = default(byte[]);
			SBUtils.__Global.SetLength(ref ResponseStatus, 3);
			// These three bytes form a DER ENUMERATED of length one (tag 0x0A, length 0x01)
			// holding the status; rs is cut to its low byte, so only 0..255 can be encoded.
			ResponseStatus[0] = 0x0A;
			ResponseStatus[1] = 0x01;
			ResponseStatus[2] = (byte)rs;
			byte[] tempVar = b;
			int tempVar2;
			if (b != null)
			{
				tempVar2 = ((Array) tempVar).Length;
			}

			else
			{
				tempVar2 = 0;
			}

			byte[] rb = default(byte[]);
			// The response bytes are added only when b is non-empty; a null or empty b gives a
			// reply holding just the status.
			if (tempVar2 > 0)
			{
				Elements[0] = SBASN1.__Global.WriteOID((byte[])SBOCSPCommon.__Global.SB_OCSP_OID_BASIC_RESPONSE);
				Elements[1] = SBASN1.__Global.WriteOctetString(b);
				rb = SBASN1.__Global.WriteExplicit(SBASN1.__Global.WriteSequence(Elements));
				// Emptying Elements before resizing to one slot keeps the OID from surviving into
				// slot 0 ahead of the status.
				SBUtils.__Global.SetLength(ref Elements, 0);
			}

			SBUtils.__Global.SetLength(ref Elements, 1);
			Elements[0] = ResponseStatus;
			byte[] tempVar3 = b;
			int tempVar4;
			if (b != null)
			{
				tempVar4 = ((Array) tempVar3).Length;
			}

			else
			{
				tempVar4 = 0;
			}

			// Same length test as above, so rb is placed only when it was built.
			if (tempVar4 > 0)
			{
				SBUtils.__Global.SetLength(ref Elements, 2);
				Elements[1] = rb;
			}

			return SBASN1.__Global.WriteSequence(Elements);
		}

		internal static byte[] SHA1Digest(byte[] d)
		{
			SBUtils.TMessageDigest160 mdg = SBSHA.__Global.HashSHA1(d);
			return SBUtils.__Global.DigestToBinary160(mdg);
		}

		internal static byte[] WriteHashAlgorithm(byte[] Hash_Oid, SBPublicKeyCrypto.TElPublicKeyMaterial KeyMaterial)
		{
			byte[][] Elements = default(byte[][]);
			SBUtils.__Global.SetLength(ref Elements, 2);
			Elements[0] = SBASN1.__Global.WriteOID(Hash_Oid);
			byte[][] DSA_Params = default(byte[][]);
			// DSA keys get their P, Q and G as a parameter SEQUENCE; other keys are checked
			// against the OID's signature algorithm number.
			if (KeyMaterial is SBPublicKeyCrypto.TElDSAKeyMaterial)
			{
				SBUtils.__Global.SetLength(ref DSA_Params, 3);
				DSA_Params[0] = SBASN1.__Global.WriteInteger(((SBPublicKeyCrypto.TElDSAKeyMaterial) KeyMaterial).P, 2);
				DSA_Params[1] = SBASN1.__Global.WriteInteger(((SBPublicKeyCrypto.TElDSAKeyMaterial) KeyMaterial).Q, 2);
				DSA_Params[2] = SBASN1.__Global.WriteInteger(((SBPublicKeyCrypto.TElDSAKeyMaterial) KeyMaterial).G, 2);
				Elements[1] = SBASN1.__Global.WriteSequence(DSA_Params);
			}

			else if (SBUtils.__Global.GetSigAlgorithmByOID(Hash_Oid) == 11)
				Elements[1] = ((SBPublicKeyCrypto.TElRSAKeyMaterial.MetaClass) ((SBPublicKeyCrypto.TElRSAKeyMaterial) KeyMaterial).GetMetaClass())
					.WritePSSParams(((SBPublicKeyCrypto.TElRSAKeyMaterial) KeyMaterial).HashAlgorithm,
						((SBPublicKeyCrypto.TElRSAKeyMaterial) KeyMaterial).SaltSize,
						((SBPublicKeyCrypto.TElRSAKeyMaterial) KeyMaterial).MGFAlgorithm,
						((SBPublicKeyCrypto.TElRSAKeyMaterial) KeyMaterial).TrailerField);
			else if (SBUtils.__Global.GetSigAlgorithmByOID(Hash_Oid) == 12)
				Elements[1] = ((SBPublicKeyCrypto.TElRSAKeyMaterial.MetaClass) ((SBPublicKeyCrypto.TElRSAKeyMaterial) KeyMaterial).GetMetaClass())
					.WriteOAEPParams(((SBPublicKeyCrypto.TElRSAKeyMaterial) KeyMaterial).HashAlgorithm,
					((SBPublicKeyCrypto.TElRSAKeyMaterial) KeyMaterial).MGFAlgorithm, ((SBPublicKeyCrypto.TElRSAKeyMaterial) KeyMaterial).StrLabel);
			else Elements[1] = SBASN1.__Global.WriteNULL();
			return SBASN1.__Global.WriteSequence(Elements);
		}

		internal static byte[] publicKeyHash(SBX509.TElX509Certificate cert)
		{
			byte[] keyBlob;
			// The digest covers only the public key blob, not the whole certificate.
			cert.GetPublicKeyBlob(out keyBlob);
			return SHA1Digest(keyBlob);
		}
	}
}

namespace SBLicenseManager
{
	[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto, CharSet = System.Runtime.InteropServices.CharSet.Auto)]
	public class TElSBLicenseManager : SBUtils.TSBControlBase
	{
		private string FLicenseKey;

		private string FLicenseKeyFile;

		private Microsoft.Win32.RegistryKey FRegistryKey;

		private void SetLicenseKey(string Value)
		{
			// Setting the same text again does nothing; an empty or null value is stored without
			// being applied, so it never reaches the global key setter.
			if (SBUtils.__Global.CompareStr(Value, FLicenseKey) != 0)
			{
				string tempVar = Value;
				int tempVar2;
				if ((object) Value != null)
				{
					tempVar2 = tempVar.Length;
				}

				else
				{
					tempVar2 = 0;
				}

				if (tempVar2 > 0)
					SBUtils.__Global.SetLicenseKey(Value);
				FLicenseKey = Value;
			}
		}

		private void SetLicenseKeyFile(string Value)
		{
			System.IO.FileStream f;
			byte[] b = default(byte[]);
			if (SBUtils.__Global.CompareStr(Value, FLicenseKeyFile) != 0)
			{
				string tempVar3 = Value;
				int tempVar4;
				if ((object) Value != null)
				{
					tempVar4 = tempVar3.Length;
				}

				else
				{
					tempVar4 = 0;
				}

				if (tempVar4 > 0)
				{
					// The file is opened only for a non-empty path; a missing file throws from
					// here and leaves the stored path unchanged.
					f = new System.IO.FileStream(Value, System.IO.FileMode.Open, System.IO.FileAccess.Read);
					try
					{
						// The whole file is read in one call; f.Length is cast to int, so the
						// buffer is sized from that cast value.
						SBUtils.__Global.SetLength(ref b, (int) f.Length);
						System.IO.FileStream tempVar5 = f;
						byte[] tempVar6 = b;
						int tempVar7 = 0;
						byte[] tempVar8 = b;
						int tempVar9;
						if (tempVar8 != null)
						{
							tempVar9 = ((Array) tempVar8).Length;
						}

						else
						{
							tempVar9 = 0;
						}

						tempVar5.Read(tempVar6, tempVar7, tempVar9);
					}
					finally
					{
						f.Close();
					}

					// The key is applied only after the file is closed, and the path is stored
					// only once the key has been applied.
					SetLicenseKey(SBUtils.__Global.StringOfBytes(b));
				}

				FLicenseKeyFile = Value;
			}
		}

		private void SetRegistryKey(Microsoft.Win32.RegistryKey Value)
		{
			if (Value != FRegistryKey)
			{
				int Result = 0;
				string s;

				// The key text is taken from the key's default (unnamed) value; Value must be
				// non-null, since null is not checked before GetValue.
				object keyValue = ((Microsoft.Win32.RegistryKey) Value).GetValue("");
				if (keyValue != null)
				{
					s = keyValue.ToString();
					SetLicenseKey(s);
					Result = 1;
				}

				// The registry key is kept only when a default value existed; otherwise the old
				// key stays and an error is raised.
				if (Result != 0)
					FRegistryKey = Value;
				else
					throw new SBUtils.ESecureBlackboxError("Failed to read license key");
			}
		}

		public TElSBLicenseManager()
		{
			FLicenseKey = "";
			FLicenseKeyFile = "";
			FRegistryKey = null;
		}
		public Microsoft.Win32.RegistryKey RegistryKey
		{
			get
			{
				return FRegistryKey;
			}

			set
			{
				SetRegistryKey(value);
			}
		}

		public string LicenseKey
		{
			get
			{
				return FLicenseKey;
			}

			set
			{
				SetLicenseKey(value);
			}
		}

		public string LicenseKeyFile
		{
			get
			{
				return FLicenseKeyFile;
			}

			set
			{
				SetLicenseKeyFile(value);
			}
		}
	}
}

namespace SBCMS
{
	[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto, CharSet = System.Runtime.InteropServices.CharSet.Auto)]
	public class TElCMSRevocationRefs : TElCMSProperty
	{
		protected internal System.Collections.ArrayList FList;

		protected internal override byte[] GetObjectID()
		{
			return (byte[])SBConstants.__Global.SB_OID_REVOCATION_REFS;
		}

		protected internal override byte[] GetValue()
		{
			SBASN1Tree.TElASN1ConstrainedTag tag, child;
			int i, size;
			byte[] Result = default(byte[]);
			// The encoded value is rebuilt only after the list changed; otherwise a copy of the
			// cached bytes is returned, so callers never get the cache itself.
			if (FRecalculateValue)
			{
				tag = new SBASN1Tree.TElASN1ConstrainedTag();
				try
				{
					// 0x30 is the SEQUENCE tag; each reference is written as one constructed
					// child, in list order. With no references the loop is skipped and an empty
					// sequence is written.
					tag.TagId = 0x30;
					int tempVar = RefCount - 1;
					i = 0;
					if (i <= tempVar)
					{
						tempVar++;
						do
						{
							child = tag.GetField(tag.AddField(true)) as SBASN1Tree.TElASN1ConstrainedTag;
							this[i].SaveToTag(child);
							i++;
						} while (!(i == tempVar));
					}

					size = 0;
					tag.SaveToBuffer(ref Result, ref size);
					SBUtils.__Global.SetLength(ref Result, size);
					tag.SaveToBuffer(ref Result, ref size);
					SBUtils.__Global.SetLength(ref Result, size);
				}
				finally
				{
					object TempObject = tag;
					SBUtils.__Global.FreeAndNil(ref TempObject);
					tag = TempObject as SBASN1Tree.TElASN1ConstrainedTag;
				}

				// The cache keeps its own copy, apart from the array returned to the caller.
				FValue = SBUtils.__Global.CloneBuffer(Result);

			}
			else
				Result = SBUtils.__Global.CloneBuffer(FValue);
			return Result;
		}

		// Sets the extension property value as a byte array.

		protected internal override void SetValue(byte[] Value)
		{
			// Clearing first means a failed parse leaves the list empty rather than partly old.
			Clear();

			base.SetValue(Value);

			SBASN1Tree.TElASN1ConstrainedTag tag = new SBASN1Tree.TElASN1ConstrainedTag();
			try
			{
				if (!tag.LoadFromBuffer(Value))
					throw new EElCMSError("Invalid revocation references");
				// The buffer must hold exactly one top-level element, and it must be a constructed
				// SEQUENCE.
				if (tag.Count == 1 ? !tag.GetField(0).CheckType(0x30, true) : true)
					throw new EElCMSError("Invalid revocation references");
				SBASN1Tree.TElASN1ConstrainedTag seq = tag.GetField(0) as SBASN1Tree.TElASN1ConstrainedTag;
				int i, index;
				int tempVar = seq.Count - 1;
				i = 0;
				if (i <= tempVar)
				{
					tempVar++;
					do
					{
						// Primitive children are skipped silently; only constructed ones become
						// references.
						if (seq.GetField(i).IsConstrained)
						{
							index = Add();
							this[index].LoadFromTag(seq.GetField(i) as SBASN1Tree.TElASN1ConstrainedTag);
						}

						i++;
					} while (!(i == tempVar));
				}
			}
			finally
			{
				object TempObject = tag;
				SBUtils.__Global.FreeAndNil(ref TempObject);
				tag = TempObject as SBASN1Tree.TElASN1ConstrainedTag;
			}

			// The list now matches the stored bytes, so the next read returns them without
			// re-encoding.
			FRecalculateValue = false;
		}

		protected internal int GetRefCount()
		{
			return FList.Count;
		}

		protected override void Dispose(bool Disposing)
		{
			if (!IsDisposed)
			{
				try
				{
					if (Disposing)
					{
						// References are cleared before the list itself is released.
						Clear();
						object TempObject = FList;
						SBUtils.__Global.FreeAndNil(ref TempObject);
						FList = TempObject as System.Collections.ArrayList;
					}
				}
				finally
				{
					base.Dispose(Disposing);
				}
			}
		}

		[System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
		public TElCMSRevocationRef GetRevocationRef(int Index)
		{
			return FList[Index] as TElCMSRevocationRef;
		}

		public TElCMSRevocationRefs() : base()
		{
			FList = new System.Collections.ArrayList();
		}

		// Adds a revocation reference to the CMS reference collection.

		public int Add()
		{
			int Result = FList.Add(new TElCMSRevocationRef());
			FRecalculateValue = true;
			return Result;
		}

		// Removes a revocation reference from the collection.

		public void Remove(int Index)
		{
			FList.RemoveAt(Index);
			FRecalculateValue = true;
		}

		// Clears the revocation reference collection.

		public void Clear()
		{
			FList.Clear();
			FRecalculateValue = true;
		}
		[System.Runtime.CompilerServices.IndexerName("Refs")]

		// Returns a revocation reference by a zero-based index.

		public TElCMSRevocationRef this[int Index]
		{
			get
			{
				return GetRevocationRef(Index);
			}
		}

		public int RefCount
		{
			get
			{
				return GetRefCount();
			}
		}
	}
}
