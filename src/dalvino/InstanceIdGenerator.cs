/*
 * Per-type instance numbering: each call of NextId gives the next id for T, starting at 1.
 */
using System.Threading;

namespace dalvino
{
    internal static class InstanceIdGenerator<T>
    {
        private static int lastId;

        public static int NextId()
        {
            return Interlocked.Increment(ref lastId);
        }
    }
}
