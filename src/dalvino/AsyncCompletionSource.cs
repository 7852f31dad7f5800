/*
 * A completion source whose first outcome wins: TrySetResult completes, TrySetException faults and TrySetCanceled cancels;
 * later calls change nothing. Continuations run asynchronously, so completing never runs a waiter
 * inline on the caller's stack.
 */
using System;
using System.Threading.Tasks;

namespace dalvino
{
    internal class AsyncCompletionSource<T>
    {
        private readonly TaskCompletionSource<T> source = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);

        public Task<T> Task
        {
            get { return source.Task; }
        }

        public bool TrySetResult(T result)
        {
            return source.TrySetResult(result);
        }

        public bool TrySetException(Exception error)
        {
            return source.TrySetException(error);
        }

        public bool TrySetCanceled()
        {
            return source.TrySetCanceled();
        }
    }
}
