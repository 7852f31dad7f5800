/*
 * Small list builder: rtguv starts one with a capacity, omfjm adds, kdynf gives the array.
 */
using System.Collections.Generic;

namespace dalvino
{
    internal static class auqbm
    {
        public static Builder<T> rtguv<T>(int capacity)
        {
            return new Builder<T>(capacity);
        }

        /// <summary>
        /// A writer that fills the given slice in order (the slice's own array, not a copy).
        /// </summary>
        public static SliceWriter<T> yyhha<T>(lqewi<T> target)
        {
            return new SliceWriter<T>(target);
        }

        internal sealed class SliceWriter<T>
        {
            private readonly lqewi<T> target;
            private int position;

            public SliceWriter(lqewi<T> target)
            {
                this.target = target;
            }

            public void omfjm(T item)
            {
                target.poxmu[target.mpewp + position++] = item;
            }
        }

        internal sealed class Builder<T>
        {
            private readonly List<T> items;

            public Builder(int capacity)
            {
                items = new List<T>(capacity);
            }

            public void omfjm(T item)
            {
                items.Add(item);
            }

            public T[] kdynf()
            {
                return items.ToArray();
            }
        }
    }
}
