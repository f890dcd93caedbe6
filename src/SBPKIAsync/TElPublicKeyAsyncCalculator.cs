/*
 * Runs RSA or DSA key generation on a background task. A Begin method gives a fresh key material
 * object to a TElPublicKeyComputationToken, whose task generates the key, serializes its secret
 * part and disposes the object. The matching End method waits for that task and copies the bytes
 * out.
 */
using SBPublicKeyCrypto;

namespace SBPKIAsync
{
	public class TElPublicKeyAsyncCalculator
	{
		private static byte[] Generate(TElPublicKeyMaterial Key, int Bits)
		{
			try
			{
				Key.Generate(Bits);
				byte[] Result = null;
				int Size = 0;
				// A null buffer only sets Size; SetLength then allocates, and the second call
				// fills the buffer.
				Key.SaveSecret(ref Result, 0, ref Size);
				SBUtils.__Global.SetLength(ref Result, Size);
				Key.SaveSecret(ref Result, 0, ref Size);
				return Result;
			}
			finally
			{
				Key.Dispose();
			}
		}

		public TElPublicKeyComputationToken BeginRSAGeneration(int Bits)
		{
			return new TElPublicKeyComputationToken(() => Generate(new TElRSAKeyMaterial(), Bits));
		}

		public TElPublicKeyComputationToken BeginDSAGeneration(int Bits)
		{
			return new TElPublicKeyComputationToken(() => Generate(new TElDSAKeyMaterial(), Bits));
		}

		/// <summary>
		/// Waits for the generation and copies the key into Buffer at StartIndex; a null or short
		/// buffer gets the needed Size and false.
		/// </summary>
		public bool EndRSAGeneration(TElPublicKeyComputationToken Token, byte[] Buffer, int StartIndex, ref int Size)
		{
			return EndGeneration(Token, Buffer, StartIndex, ref Size);
		}

		public bool EndDSAGeneration(TElPublicKeyComputationToken Token, byte[] Buffer, int StartIndex, ref int Size)
		{
			return EndGeneration(Token, Buffer, StartIndex, ref Size);
		}

		private static bool EndGeneration(TElPublicKeyComputationToken Token, byte[] Buffer, int StartIndex, ref int Size)
		{
			if (Token.FCancelled)
				throw new EElPublicKeyCryptoError("The computation was cancelled");
			// Result blocks until generation ends and rethrows any failure wrapped in an
			// AggregateException.
			return TElPublicKeyMaterial.WriteBuffer(Token.FTask.Result, ref Buffer, StartIndex, ref Size);
		}
	}
}
