/*
 * A completion source whose first outcome wins: vjgnv completes, pnzgd faults and ddjsp cancels;
 * later calls change nothing. Continuations run asynchronously, so completing never runs a waiter
 * inline on the caller's stack.
 */
using System;
using System.Threading.Tasks;

namespace dalvino
{
    internal class dvmob<T>
    {
        private readonly TaskCompletionSource<T> source = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);

        public Task<T> zcpmj
        {
            get { return source.Task; }
        }

        public bool vjgnv(T result)
        {
            return source.TrySetResult(result);
        }

        public bool pnzgd(Exception error)
        {
            return source.TrySetException(error);
        }

        public bool ddjsp()
        {
            return source.TrySetCanceled();
        }
    }
}
