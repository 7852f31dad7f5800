/*
 * Awaitable and awaiter of a Task with a chosen context capture (ltlue.qmzbh): ohaja gives the
 * awaiter, jibhw tells whether it is done and njicj reads the result, rethrowing a fault.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace dalvino
{
    internal readonly struct hqfpm : ICriticalNotifyCompletion
    {
        private readonly ConfiguredTaskAwaitable.ConfiguredTaskAwaiter awaiter;

        public hqfpm(ConfiguredTaskAwaitable awaitable)
        {
            awaiter = awaitable.GetAwaiter();
        }

        public hqfpm ohaja()
        {
            return this;
        }

        public hqfpm GetAwaiter()
        {
            return this;
        }

        public bool jibhw
        {
            get { return awaiter.IsCompleted; }
        }

        public bool IsCompleted
        {
            get { return awaiter.IsCompleted; }
        }

        public void njicj()
        {
            awaiter.GetResult();
        }

        public void GetResult()
        {
            awaiter.GetResult();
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
