/*
 * Per-type instance numbering: each call of qlhrc gives the next id for T, starting at 1.
 */
using System.Threading;

namespace dalvino
{
    internal static class xklnl<T>
    {
        private static int lastId;

        public static int qlhrc()
        {
            return Interlocked.Increment(ref lastId);
        }
    }
}
