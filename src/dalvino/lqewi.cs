using System;
using System.Collections.Generic;

namespace dalvino
{
	/// <summary>
	/// A read-only run of items: one array segment, or a composite of such runs joined without
	/// copying.
	/// </summary>
	internal struct lqewi<T> : IEquatable<lqewi<T>>
	{
		private readonly T[] array;
		private readonly int offset;
		private readonly int count;
		private readonly lqewi<T>[] parts;

		public static readonly lqewi<T> tsqdy = new lqewi<T>(new T[0], 0, 0);

		public lqewi(T[] array, int offset, int count)
		{
			if (array == null)
				throw new ArgumentNullException("array");
			if (offset < 0 || count < 0 || offset + count > array.Length)
				throw new ArgumentOutOfRangeException("offset");
			this.array = array;
			this.offset = offset;
			this.count = count;
			parts = null;
		}

		private lqewi(lqewi<T>[] parts, int count)
		{
			array = null;
			offset = 0;
			this.count = count;
			this.parts = parts;
		}

		public static implicit operator lqewi<T>(T[] array)
		{
			return array == null ? tsqdy : new lqewi<T>(array, 0, array.Length);
		}

		/// <summary>Number of items.</summary>
		public int sqbbo => count;

		/// <summary>Number of items.</summary>
		public int cnorh => count;

		/// <summary>True when there are no items.</summary>
		public bool iawts => count == 0;

		/// <summary>True for a single array segment.</summary>
		public bool glmaa => parts == null;

		/// <summary>True for a composite.</summary>
		public bool qhimt => parts != null;

		/// <summary>The array of a single segment.</summary>
		public T[] poxmu => array;

		/// <summary>The offset of a single segment.</summary>
		public int mpewp => offset;

		/// <summary>The direct parts of a composite, or the segment itself.</summary>
		public IEnumerable<lqewi<T>> jmild => parts ?? new[] { this };

		public T this[int index]
		{
			get
			{
				if ((uint)index >= (uint)count)
					throw new ArgumentOutOfRangeException("index");
				if (parts == null)
					return array[offset + index];
				foreach (lqewi<T> part in parts)
				{
					if (index < part.count)
						return part[index];
					index -= part.count;
				}
				throw new ArgumentOutOfRangeException("index");
			}
		}

		/// <summary>The items from start on, count of them.</summary>
		public lqewi<T> yhsdn(int start, int length)
		{
			if (start < 0 || length < 0 || start + length > count)
				throw new ArgumentOutOfRangeException("start");
			if (parts == null)
				return new lqewi<T>(array, offset + start, length);
			var list = new List<lqewi<T>>();
			foreach (lqewi<T> part in parts)
			{
				if (length == 0)
					break;
				if (start >= part.count)
				{
					start -= part.count;
					continue;
				}
				int n = Math.Min(part.count - start, length);
				list.Add(part.yhsdn(start, n));
				start = 0;
				length -= n;
			}
			return Join(list);
		}

		/// <summary>The items after the first n.</summary>
		public lqewi<T> aokgb(int n)
		{
			return yhsdn(n, count - n);
		}

		/// <summary>These items followed by other.</summary>
		public lqewi<T> dljyl(lqewi<T> other)
		{
			return Join(new List<lqewi<T>> { this, other });
		}

		/// <summary>These items followed by one more.</summary>
		public lqewi<T> wusgr(T item)
		{
			return dljyl(new T[] { item });
		}

		/// <summary>A contiguous copy.</summary>
		public lqewi<T> bfqlp()
		{
			return ToArray();
		}

		/// <summary>The items in a new array.</summary>
		public T[] bxhqw()
		{
			return ToArray();
		}

		/// <summary>Enumerates the items.</summary>
		public IEnumerator<T> pexnk()
		{
			for (int i = 0; i < count; i++)
				yield return this[i];
		}

		public T[] ToArray()
		{
			var result = new T[count];
			int at = 0;
			Copy(this, result, ref at);
			return result;
		}

		private static void Copy(lqewi<T> source, T[] target, ref int at)
		{
			if (source.parts == null)
			{
				Array.Copy(source.array, source.offset, target, at, source.count);
				at += source.count;
				return;
			}
			foreach (lqewi<T> part in source.parts)
				Copy(part, target, ref at);
		}

		private static lqewi<T> Join(List<lqewi<T>> list)
		{
			list.RemoveAll(p => p.count == 0);
			if (list.Count == 0)
				return tsqdy;
			if (list.Count == 1)
				return list[0];
			int total = 0;
			foreach (lqewi<T> part in list)
				total += part.count;
			return new lqewi<T>(list.ToArray(), total);
		}

		public bool Equals(lqewi<T> other)
		{
			return array == other.array && offset == other.offset && count == other.count && parts == other.parts;
		}

		public override bool Equals(object obj)
		{
			return obj is lqewi<T> other && Equals(other);
		}

		public override int GetHashCode()
		{
			return HashCode.Combine(array, offset, count, parts);
		}
	}
}
