/*
 * Async counting semaphore: rdohb waits for a slot, tvhuj gives one back.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace dalvino
{
    internal class uzxbb : IDisposable
    {
        private readonly SemaphoreSlim semaphore;

        public uzxbb(int initialCount, int maxCount)
        {
            semaphore = new SemaphoreSlim(initialCount, maxCount);
        }

        public Task rdohb(CancellationToken cancellationToken)
        {
            return semaphore.WaitAsync(cancellationToken);
        }

        public void tvhuj()
        {
            semaphore.Release();
        }

        public void Dispose()
        {
            semaphore.Dispose();
        }
    }
}
