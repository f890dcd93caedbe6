/*
 * Dispose pattern whose only effect is to set the flag that subclasses read through IsDisposed.
 */
using System;

namespace SBUtils
{
	public class TSBDisposableBase : IDisposable
	{
		private bool FDisposed;

		protected bool IsDisposed
		{
			get { return FDisposed; }
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		protected virtual void Dispose(bool Disposing)
		{
			FDisposed = true;
		}
	}
}
