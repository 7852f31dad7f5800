using System;
using System.Threading;

namespace dalvino
{
	/// <summary>
	/// Puts a value into a thread-local slot and empties the slot again when disposed.
	/// </summary>
	internal sealed class tzhqn<T> : IDisposable where T : class
	{
		private readonly ThreadLocal<T> slot;

		public tzhqn(T value, ThreadLocal<T> slot)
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
