using SBASN1Tree;
using SBAlgorithmIdentifier;
using SBX509;
using Xunit;

namespace Security.Tests
{
	// The encryption parameters of SBX509 over the algorithm identifiers.
	public class PublicKeyParametersTests
	{
		// Assign leaves an empty array where the source had none.
		static void AssertSameProperties(object Expected, object Actual, string Skip = null)
		{
			Assert.IsType(Expected.GetType(), Actual);
			foreach (var Property in Expected.GetType().GetProperties())
				if (Property.Name != Skip)
					Assert.Equal(Property.GetValue(Expected) ?? (Property.PropertyType == typeof(byte[]) ? new byte[0] : null),
						Property.GetValue(Actual) ?? (Property.PropertyType == typeof(byte[]) ? new byte[0] : null));
		}

		[Theory]
		[InlineData(8)]
		[InlineData(11)]
		[InlineData(12)]
		[InlineData(4)]
		[InlineData(6)]
		[InlineData(21)]
		[InlineData(16)]
		[InlineData(22)]
		public void ParametersCarryTheIdentifierValues(int Code)
		{
			TElAlgorithmIdentifier Id = PublicKeyTests.Filled(Code);
			byte[] Der = null;
			int Size = 0;
			Id.SaveToBuffer(ref Der, ref Size);
			Id.SaveToBuffer(ref Der, ref Size);
			TElASN1ConstrainedTag Root = new TElASN1ConstrainedTag();
			Root.LoadFromBuffer(Der);
			TElASN1ConstrainedTag Tag = (TElASN1ConstrainedTag)Root.GetField(0);
			// The identifier and the certificate's own reader agree on the parameters.
			TElEncryptionParameters Params = TElEncryptionParameters.CreateFromAlgorithmIdentifier(TElAlgorithmIdentifier.CreateFromTag(Tag));
			TElEncryptionParameters Read = null;
			SBX509.__Global.ReadAlgorithmIdentifier(Tag, ref Read);
			// The identifier names SHA-1 for a named curve, where the reader leaves the hash unknown.
			AssertSameProperties(Params, Read, Code == 21 ? "HashAlgorithm" : null);
			TElEncryptionParameters Copy = (TElEncryptionParameters)System.Activator.CreateInstance(Params.GetType());
			Copy.Assign(Params);
			AssertSameProperties(Params, Copy);
			if (Id is TElECDSAAlgorithmIdentifier)
				Assert.Throws<EElX509Error>(() => Params.CopyTo(Id));
			else
			{
				TElAlgorithmIdentifier Back = TElAlgorithmIdentifier.CreateByAlgorithm(Code);
				Params.CopyTo(Back);
				// CreateFromAlgorithmIdentifier takes no curve version.
				AssertSameProperties(Id, Back, "Version");
			}
		}
	}
}
