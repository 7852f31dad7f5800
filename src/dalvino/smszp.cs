/*
 * One-shot latch: zijzf returns true to the first caller only, kkhin tells whether it was claimed.
 */
using System.Threading;

namespace dalvino
{
    internal class smszp
    {
        private int claimed;

        public bool zijzf()
        {
            return Interlocked.CompareExchange(ref claimed, 1, 0) == 0;
        }

        public bool kkhin
        {
            get { return Volatile.Read(ref claimed) != 0; }
        }
    }
}
