/*
 * Every member locks the one private list, so Count, Add and Remove never overlap across threads.
 */
using System.Collections.Generic;

namespace dalvino
{
	/// <summary>
	/// Small thread-safe list: add, remove, count.
	/// </summary>
	internal sealed class SynchronizedList<T>
	{
		private readonly List<T> items = new List<T>();

		public int Count
		{
			get { lock (items) { return items.Count; } }
		}

		public void Add(T item)
		{
			lock (items) { items.Add(item); }
		}

		public bool Remove(T item)
		{
			// Returns false when the item is absent and removes only the first match.
			lock (items) { return items.Remove(item); }
		}
	}
}
