using System;
using System.Collections;

namespace SBPKCS7Utils
{
	/// <summary>
	/// PKCS#7/PKCS#10 attributes: an OID per attribute, and its values, each kept as a full DER
	/// element so it can be written back inside a SET unchanged.
	/// </summary>
	public class TElPKCS7Attributes : IDisposable
	{
		protected ArrayList FAttributes = new ArrayList();
		protected ArrayList FValues = new ArrayList();

		public TElPKCS7Attributes()
		{
		}

		public ArrayList get_Values(int Index)
		{
			return (ArrayList)FValues[Index];
		}

		public byte[] this[int Index]
		{
			get
			{
				return (byte[])FAttributes[Index];
			}
			set
			{
				FAttributes[Index] = SBUtils.__Global.CloneBuffer(value);
			}
		}

		public int Count
		{
			get
			{
				return FAttributes.Count;
			}
			set
			{
				if (value < FAttributes.Count)
				{
					FAttributes.RemoveRange(value, FAttributes.Count - value);
					FValues.RemoveRange(value, FValues.Count - value);
				}
				while (FAttributes.Count < value)
				{
					FAttributes.Add(SBUtils.__Global.EmptyBuffer);
					FValues.Add(new ArrayList());
				}
			}
		}

		public void Dispose()
		{
			Count = 0;
		}
	}
}
