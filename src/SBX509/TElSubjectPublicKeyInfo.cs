namespace SBX509
{
	/// <summary>
	/// The subject public key of a certificate: its algorithm identifier, the parameters read
	/// from it, and the raw BIT STRING content.
	/// </summary>
	public class TElSubjectPublicKeyInfo
	{
		internal int FPublicKeyAlgorithm = 65535;
		internal SBAlgorithmIdentifier.TElAlgorithmIdentifier FAlgorithm;
		internal TElEncryptionParameters FEncryptionParameters;
		internal byte[] FRawData = SBUtils.__Global.EmptyBuffer;

		public void Clear()
		{
			object Obj = FAlgorithm;
			SBUtils.__Global.FreeAndNil(ref Obj);
			FAlgorithm = null;
			Obj = FEncryptionParameters;
			SBUtils.__Global.FreeAndNil(ref Obj);
			FEncryptionParameters = null;
			FRawData = SBUtils.__Global.EmptyBuffer;
			FPublicKeyAlgorithm = 65535;
		}

		public int PublicKeyAlgorithm
		{
			get { return FPublicKeyAlgorithm; }
		}

		public TElEncryptionParameters EncryptionParameters
		{
			get { return FEncryptionParameters; }
		}
	}
}
