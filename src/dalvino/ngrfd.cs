/*
 * Awaitable and awaiter of a Task<T> with a chosen context capture (ltlue.aratg): qwkjg gives the
 * awaiter, kvxwb tells whether it is done and gecah reads the result, rethrowing a fault.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace dalvino
{
    internal readonly struct ngrfd<T> : ICriticalNotifyCompletion
    {
        private readonly ConfiguredTaskAwaitable<T>.ConfiguredTaskAwaiter awaiter;

        public ngrfd(ConfiguredTaskAwaitable<T> awaitable)
        {
            awaiter = awaitable.GetAwaiter();
        }

        public ngrfd<T> qwkjg()
        {
            return this;
        }

        public ngrfd<T> GetAwaiter()
        {
            return this;
        }

        public bool kvxwb
        {
            get { return awaiter.IsCompleted; }
        }

        public bool IsCompleted
        {
            get { return awaiter.IsCompleted; }
        }

        public T gecah()
        {
            return awaiter.GetResult();
        }

        public T GetResult()
        {
            return awaiter.GetResult();
        }

        public void OnCompleted(Action continuation)
        {
            awaiter.OnCompleted(continuation);
        }

        public void UnsafeOnCompleted(Action continuation)
        {
            awaiter.UnsafeOnCompleted(continuation);
        }
    }
}
