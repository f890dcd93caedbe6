/*
 * Feeds a license key to the library from one of three sources: a string, a whole file turned into
 * a string, or the default value of a registry key. All three go through SetLicenseKey, which
 * passes a changed value on only when it is non-empty and stores it either way. Setting a source
 * equal to the current one does nothing.
 */
using System;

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
			// An empty or null new value is stored without being passed on to SBUtils.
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
					f = new System.IO.FileStream(Value, System.IO.FileMode.Open, System.IO.FileAccess.Read);
					try
					{
						// The buffer is sized to the file's length, and its bytes become the key
						// string.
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

					SetLicenseKey(SBUtils.__Global.StringOfBytes(b));
				}

				// The file name is stored only after the read; a failed open throws and leaves the
				// previous name in place.
				FLicenseKeyFile = Value;
			}
		}

		private void SetRegistryKey(Microsoft.Win32.RegistryKey Value)
		{
			// Compares references, so assigning the same RegistryKey object again does not re-read
			// it.
			if (Value != FRegistryKey)
			{
				int Result = 0;
				string s;

				// Reads the key's default value. If that value is missing, the method throws and
				// the previous key stays.
				object keyValue = ((Microsoft.Win32.RegistryKey) Value).GetValue("");
				if (keyValue != null)
				{
					s = keyValue.ToString();
					SetLicenseKey(s);
					Result = 1;
				}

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
