using System;
using System.Threading;

namespace dalvino
{
	/// <summary>
	/// Puts a value into a thread-local slot and empties the slot again when disposed.
	/// </summary>
	internal sealed class ThreadLocalScope<T> : IDisposable where T : class
	{
		private readonly ThreadLocal<T> slot;

		public ThreadLocalScope(T value, ThreadLocal<T> slot)
		{
			this.slot = slot;
			slot.Value = value;
		}

		public void Dispose()
		{
			slot.Value = null;
		}
	}
}
