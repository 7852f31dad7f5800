/*
 * One-shot latch: TryClaim returns true to the first caller only, IsClaimed tells whether it was claimed.
 */
using System.Threading;

namespace dalvino
{
    internal class OneShotLatch
    {
        private int claimed;

        public bool TryClaim()
        {
            return Interlocked.CompareExchange(ref claimed, 1, 0) == 0;
        }

        public bool IsClaimed
        {
            get { return Volatile.Read(ref claimed) != 0; }
        }
    }
}
