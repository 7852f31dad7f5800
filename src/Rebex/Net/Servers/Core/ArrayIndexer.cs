using System;
using System.Collections;
using System.Collections.Generic;

namespace Rebex.Net.Servers.Core
{
	/// <summary>
	/// A list kept as an array that is replaced on every change, so enumeration works on a
	/// snapshot while other threads add or remove.
	/// </summary>
	internal sealed class ArrayIndexer<T> : IEnumerable<T> where T : class
	{
		private readonly object sync = new object();

		private T[] items = Array.Empty<T>();

		public int Count
		{
			get { return items.Length; }
		}

		public void Add(T item)
		{
			lock (sync)
			{
				T[] copy = new T[items.Length + 1];
				items.CopyTo(copy, 0);
				copy[items.Length] = item;
				items = copy;
			}
		}

		public bool Remove(T item)
		{
			lock (sync)
			{
				int index = Array.IndexOf(items, item);
				if (index < 0)
				{
					return false;
				}
				T[] copy = new T[items.Length - 1];
				Array.Copy(items, 0, copy, 0, index);
				Array.Copy(items, index + 1, copy, index, copy.Length - index);
				items = copy;
				return true;
			}
		}

		public void Clear()
		{
			lock (sync)
			{
				items = Array.Empty<T>();
			}
		}

		public IEnumerator<T> GetEnumerator()
		{
			return ((IEnumerable<T>)items).GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}
	}
}
