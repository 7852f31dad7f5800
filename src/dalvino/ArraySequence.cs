using System;
using System.Collections.Generic;

namespace dalvino
{
	/// <summary>
	/// A read-only run of items: one array segment, or a composite of such runs joined without
	/// copying.
	/// </summary>
	internal struct ArraySequence<T> : IEquatable<ArraySequence<T>>
	{
		private readonly T[] array;
		private readonly int offset;
		private readonly int count;
		private readonly ArraySequence<T>[] parts;

		public static readonly ArraySequence<T> Empty = new ArraySequence<T>(new T[0], 0, 0);

		public ArraySequence(T[] array, int offset, int count)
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

		private ArraySequence(ArraySequence<T>[] parts, int count)
		{
			array = null;
			offset = 0;
			this.count = count;
			this.parts = parts;
		}

		public static implicit operator ArraySequence<T>(T[] array)
		{
			return array == null ? Empty : new ArraySequence<T>(array, 0, array.Length);
		}

		/// <summary>Number of items.</summary>
		public int Count => count;

		/// <summary>Number of items.</summary>
		public int Length => count;

		/// <summary>True when there are no items.</summary>
		public bool IsEmpty => count == 0;

		/// <summary>True for a single array segment.</summary>
		public bool IsSingleSegment => parts == null;

		/// <summary>True for a composite.</summary>
		public bool IsComposite => parts != null;

		/// <summary>The array of a single segment.</summary>
		public T[] SegmentArray => array;

		/// <summary>The offset of a single segment.</summary>
		public int SegmentOffset => offset;

		/// <summary>The direct parts of a composite, or the segment itself.</summary>
		public IEnumerable<ArraySequence<T>> Parts => parts ?? new[] { this };

		public T this[int index]
		{
			get
			{
				if ((uint)index >= (uint)count)
					throw new ArgumentOutOfRangeException("index");
				if (parts == null)
					return array[offset + index];
				foreach (ArraySequence<T> part in parts)
				{
					if (index < part.count)
						return part[index];
					index -= part.count;
				}
				throw new ArgumentOutOfRangeException("index");
			}
		}

		/// <summary>The items from start on, count of them.</summary>
		public ArraySequence<T> Slice(int start, int length)
		{
			if (start < 0 || length < 0 || start + length > count)
				throw new ArgumentOutOfRangeException("start");
			if (parts == null)
				return new ArraySequence<T>(array, offset + start, length);
			var list = new List<ArraySequence<T>>();
			foreach (ArraySequence<T> part in parts)
			{
				if (length == 0)
					break;
				if (start >= part.count)
				{
					start -= part.count;
					continue;
				}
				int n = Math.Min(part.count - start, length);
				list.Add(part.Slice(start, n));
				start = 0;
				length -= n;
			}
			return Join(list);
		}

		/// <summary>The items after the first n.</summary>
		public ArraySequence<T> Skip(int n)
		{
			return Slice(n, count - n);
		}

		/// <summary>These items followed by other.</summary>
		public ArraySequence<T> Concat(ArraySequence<T> other)
		{
			return Join(new List<ArraySequence<T>> { this, other });
		}

		/// <summary>These items followed by one more.</summary>
		public ArraySequence<T> Append(T item)
		{
			return Concat(new T[] { item });
		}

		/// <summary>A contiguous copy.</summary>
		public ArraySequence<T> ToContiguous()
		{
			return ToArray();
		}

		/// <summary>The items in a new array.</summary>
		public T[] CopyToNewArray()
		{
			return ToArray();
		}

		/// <summary>Enumerates the items.</summary>
		public IEnumerator<T> GetEnumerator()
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

		private static void Copy(ArraySequence<T> source, T[] target, ref int at)
		{
			if (source.parts == null)
			{
				Array.Copy(source.array, source.offset, target, at, source.count);
				at += source.count;
				return;
			}
			foreach (ArraySequence<T> part in source.parts)
				Copy(part, target, ref at);
		}

		private static ArraySequence<T> Join(List<ArraySequence<T>> list)
		{
			list.RemoveAll(p => p.count == 0);
			if (list.Count == 0)
				return Empty;
			if (list.Count == 1)
				return list[0];
			int total = 0;
			foreach (ArraySequence<T> part in list)
				total += part.count;
			return new ArraySequence<T>(list.ToArray(), total);
		}

		public bool Equals(ArraySequence<T> other)
		{
			return array == other.array && offset == other.offset && count == other.count && parts == other.parts;
		}

		public override bool Equals(object obj)
		{
			return obj is ArraySequence<T> other && Equals(other);
		}

		public override int GetHashCode()
		{
			return HashCode.Combine(array, offset, count, parts);
		}
	}
}
