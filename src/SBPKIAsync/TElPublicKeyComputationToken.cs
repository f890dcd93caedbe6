using System;
using System.Threading.Tasks;

namespace SBPKIAsync
{
	/// <summary>
	/// A key generation running in the background; its result is the key's SaveSecret output.
	/// </summary>
	public class TElPublicKeyComputationToken
	{
		internal Task<byte[]> FTask;
		internal bool FCancelled;

		internal TElPublicKeyComputationToken(Func<byte[]> Computation)
		{
			FTask = Task.Run(Computation);
		}

		// A started generation cannot be stopped; the token only marks its result as unwanted.
		public void Cancel()
		{
			FCancelled = true;
		}

		public bool Finished
		{
			get { return FTask.IsCompleted; }
		}
	}
}
