using System.Collections.Generic;

namespace dalvino
{
	/// <summary>
	/// Small thread-safe list: add, remove, count.
	/// </summary>
	internal sealed class euldy<T>
	{
		private readonly List<T> items = new List<T>();

		public int dazsl
		{
			get { lock (items) { return items.Count; } }
		}

		public void grwbf(T item)
		{
			lock (items) { items.Add(item); }
		}

		public bool iohww(T item)
		{
			lock (items) { return items.Remove(item); }
		}
	}
}
