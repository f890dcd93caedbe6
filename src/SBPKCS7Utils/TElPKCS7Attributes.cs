using System.Collections;
using System.Collections.Generic;

namespace SBPKCS7Utils
{
	/// <summary>
	/// A list of PKCS#7 / PKCS#9 attributes: each an OID with the DER encodings of its values.
	/// </summary>
	public class TElPKCS7Attributes
	{
		protected internal List<byte[]> FAttributes = new List<byte[]>();
		protected internal List<ArrayList> FValues = new List<ArrayList>();

		public ArrayList get_Values(int Index)
		{
			return FValues[Index];
		}

		/// <summary>
		/// Setting Count truncates the list or appends attributes with no OID and no values.
		/// </summary>
		public int Count
		{
			get { return FAttributes.Count; }
			set
			{
				while (FAttributes.Count > value)
				{
					FAttributes.RemoveAt(FAttributes.Count - 1);
					FValues.RemoveAt(FValues.Count - 1);
				}
				while (FAttributes.Count < value)
				{
					FAttributes.Add(SBUtils.__Global.EmptyBuffer);
					FValues.Add(new ArrayList());
				}
			}
		}

		public byte[] this[int Index]
		{
			get { return FAttributes[Index]; }
			set { FAttributes[Index] = value; }
		}
	}
}
