/*
 * Async counting semaphore: WaitAsync waits for a slot, Release gives one back.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace dalvino
{
    internal class AsyncSemaphore : IDisposable
    {
        private readonly SemaphoreSlim semaphore;

        /// <summary>
        /// SemaphoreSlim throws ArgumentOutOfRangeException when initialCount is negative or above
        /// maxCount, or when maxCount is not positive.
        /// </summary>
        public AsyncSemaphore(int initialCount, int maxCount)
        {
            semaphore = new SemaphoreSlim(initialCount, maxCount);
        }

        /// <summary>
        /// If the token is cancelled before a slot frees up, the returned task ends cancelled and
        /// takes no slot.
        /// </summary>
        public Task WaitAsync(CancellationToken cancellationToken)
        {
            return semaphore.WaitAsync(cancellationToken);
        }

        /// <summary>
        /// Releasing past maxCount throws SemaphoreFullException.
        /// </summary>
        public void Release()
        {
            semaphore.Release();
        }

        public void Dispose()
        {
            semaphore.Dispose();
        }
    }
}
