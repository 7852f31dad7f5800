/*
 * Small list builder: CreateBuilder starts one with a capacity, Add adds, ToArray gives the array.
 */
using System.Collections.Generic;

namespace dalvino
{
    internal static class ArrayBuilder
    {
        public static Builder<T> CreateBuilder<T>(int capacity)
        {
            return new Builder<T>(capacity);
        }

        /// <summary>
        /// A writer that fills the given slice in order (the slice's own array, not a copy).
        /// </summary>
        public static SliceWriter<T> CreateSliceWriter<T>(ArraySequence<T> target)
        {
            return new SliceWriter<T>(target);
        }

        internal sealed class SliceWriter<T>
        {
            private readonly ArraySequence<T> target;
            private int position;

            public SliceWriter(ArraySequence<T> target)
            {
                this.target = target;
            }

            public void Add(T item)
            {
                target.SegmentArray[target.SegmentOffset + position++] = item;
            }
        }

        internal sealed class Builder<T>
        {
            private readonly List<T> items;

            public Builder(int capacity)
            {
                items = new List<T>(capacity);
            }

            public void Add(T item)
            {
                items.Add(item);
            }

            public T[] ToArray()
            {
                return items.ToArray();
            }
        }
    }
}
