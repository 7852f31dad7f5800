/*
 * Unbounded async queue: Add and AddAsync add, TakeAsync waits for the next item (cancellable), TakeAll
 * takes everything still queued. After Dispose, waiting takers are cancelled and adds are dropped,
 * or throw when the options ask for dispose guards.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace dalvino
{
    /// <summary>
    /// All state (items, takers and disposed) is guarded by a lock on items.
    /// </summary>
    internal class ManyProducersSingleConsumerCollection<T> : IDisposable
    {
        private readonly Queue<T> items = new Queue<T>();
        /// <summary>
        /// Waiting takers are kept in arrival order, and the list may still hold ones that were
        /// already cancelled; Add skips those.
        /// </summary>
        private readonly LinkedList<TaskCompletionSource<Taken>> takers = new LinkedList<TaskCompletionSource<Taken>>();
        private readonly CollectionOptions options;
        private bool disposed;

        /// <summary>
        /// One item handed out by TakeAsync.
        /// </summary>
        public readonly struct Taken
        {
            public readonly T Item;

            public Taken(T item)
            {
                Item = item;
            }
        }

        public ManyProducersSingleConsumerCollection(CollectionOptions options)
        {
            // A null options argument falls back to CollectionOptions.Default.
            this.options = options ?? CollectionOptions.Default;
        }

        public void Add(T item)
        {
            TaskCompletionSource<Taken> taker = null;
            lock (items)
            {
                if (disposed)
                {
                    if (options.disposeGuards)
                    {
                        throw new ObjectDisposedException(options.collectionName ?? GetType().Name);
                    }
                    return;
                }
                // This loop drops takers whose task already completed, such as a cancellation that
                // ran before its callback unlinked the node.
                while (takers.Count > 0 && taker == null)
                {
                    taker = takers.First.Value;
                    takers.RemoveFirst();
                    if (taker.Task.IsCompleted)
                    {
                        taker = null;
                    }
                }
                // When no live taker remains, the item is queued for a later TakeAsync.
                if (taker == null)
                {
                    items.Enqueue(item);
                    return;
                }
            }
            // The result is set outside the lock, so synchronous continuations do not run while it
            // is held. If a cancellation wins the race, the re-Add may throw or drop the item if
            // the collection was disposed in the meantime.
            if (!taker.TrySetResult(new Taken(item)))
            {
                // Cancelled meanwhile: the item goes back for the next taker.
                Add(item);
            }
        }

        public Task AddAsync(T item)
        {
            Add(item);
            return Task.CompletedTask;
        }

        public Task<Taken> TakeAsync(CancellationToken cancellationToken)
        {
            // An already cancelled token throws here, before anything is registered.
            cancellationToken.ThrowIfCancellationRequested();
            TaskCompletionSource<Taken> taker;
            LinkedListNode<TaskCompletionSource<Taken>> node;
            lock (items)
            {
                // Queued items are still handed out after Dispose; only an empty, disposed
                // collection throws.
                if (items.Count > 0)
                {
                    return Task.FromResult(new Taken(items.Dequeue()));
                }
                if (disposed)
                {
                    throw new ObjectDisposedException(options.collectionName ?? GetType().Name);
                }
                // With the asynchronous option, the consumer's continuation does not run on the
                // producer's thread inside Add.
                taker = new TaskCompletionSource<Taken>(options.asynchronous ? TaskCreationOptions.RunContinuationsAsynchronously : TaskCreationOptions.None);
                node = takers.AddLast(taker);
            }
            if (cancellationToken.CanBeCanceled)
            {
                // If the token is already cancelled, Register runs this callback at once. The node
                // check skips removal when Add or Dispose already unlinked it.
                CancellationTokenRegistration registration = cancellationToken.Register(() =>
                {
                    lock (items)
                    {
                        if (node.List != null)
                        {
                            takers.Remove(node);
                        }
                    }
                    taker.TrySetCanceled(cancellationToken);
                });
                // The registration is released however the task ends: with a result, by
                // cancellation, or by Dispose.
                taker.Task.ContinueWith(t => registration.Dispose(), TaskContinuationOptions.ExecuteSynchronously);
            }
            return taker.Task;
        }

        public T[] TakeAll()
        {
            lock (items)
            {
                // TakeAll leaves waiting takers alone and returns an empty array when nothing is
                // queued, even after Dispose.
                T[] all = items.ToArray();
                items.Clear();
                return all;
            }
        }

        public void Dispose()
        {
            TaskCompletionSource<Taken>[] waiting;
            lock (items)
            {
                // A second Dispose returns at once, so takers are cancelled only once.
                if (disposed)
                {
                    return;
                }
                disposed = true;
                waiting = new TaskCompletionSource<Taken>[takers.Count];
                takers.CopyTo(waiting, 0);
                takers.Clear();
            }
            // The snapshot is cancelled outside the lock so that continuations cannot run under
            // it.
            foreach (TaskCompletionSource<Taken> taker in waiting)
            {
                taker.TrySetCanceled();
            }
        }
    }
}
