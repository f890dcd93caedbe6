namespace SBX509Ext
{
	public class TElExtensionReader
	{
		private TElCertificateExtensions FExtensions;
		private bool FStrictMode;

		public TElExtensionReader(TElCertificateExtensions Extensions, bool StrictMode)
		{
			FExtensions = Extensions;
			FStrictMode = StrictMode;
		}

		/// <summary>
		/// The key identifiers are parsed into their own objects. A value that does not parse
		/// throws in strict mode; otherwise it is kept, like any other OID, as a raw extension.
		/// </summary>
		public void ParseExtension(byte[] OID, bool Critical, byte[] Value)
		{
			TElCustomExtension Extension = null;
			int Flag = 0;
			if (SBUtils.__Global.CompareContent(OID, __Global.SB_CERT_OID_SUBJECT_KEY_IDENTIFIER))
			{
				Extension = FExtensions.FSubjectKeyIdentifier;
				Flag = 2;
			}
			else if (SBUtils.__Global.CompareContent(OID, __Global.SB_CERT_OID_AUTHORITY_KEY_IDENTIFIER))
			{
				Extension = FExtensions.FAuthorityKeyIdentifier;
				Flag = 1;
			}

			if (Extension != null)
			{
				try
				{
					Extension.Value = Value;
					Extension.Critical = Critical;
					FExtensions.FIncluded |= Flag;
					return;
				}
				catch (EElCertificateError)
				{
					if (FStrictMode)
						throw;
				}
			}

			Extension = new TElCustomExtension();
			Extension.OID = SBUtils.__Global.CloneBuffer(OID);
			Extension.Critical = Critical;
			Extension.Value = SBUtils.__Global.CloneBuffer(Value);
			FExtensions.FOtherExtensions.Add(Extension);
		}
	}
}
