using System;

namespace dalvino
{
	/// <summary>
	/// Disposable that owns nothing; returned when a scope is already held by an outer caller.
	/// </summary>
	internal struct EmptyScope : IDisposable
	{
		public void Dispose()
		{
			// the outer scope releases the slot
		}
	}
}
