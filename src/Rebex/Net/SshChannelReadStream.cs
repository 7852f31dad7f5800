/*
 * Receive side of a channel as a Stream: the channel handler puts received data in (TryAddData) and
 * marks the end of input (TrySetEndOfInput); Read waits for data and returns 0 at the end. FreeSpace is the free
 * space, which becomes the client's window. With ChannelStreamOptions.NotifyDataConsumed each read tells the owner that space
 * was freed; with ChannelStreamOptions.QuietWhenStopped a stopped stream reads as ended instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using dalvino;
using Rebex;

namespace Rebex.Net
{
    /// <summary>
    /// All mutable fields are read and changed under sync, except owner, which is set without the
    /// lock. A reader waits on the task in changed, and every change to the state completes that
    /// task.
    /// </summary>
    internal class SshChannelReadStream : Stream, IReceiveBuffer
    {
        /// <summary>
        /// The free space is measured against this size. TryAddData does not check it, so buffered
        /// can go past it.
        /// </summary>
        private readonly int capacity;
        private readonly ObjectLogger logger;
        private readonly ChannelStreamOptions flags;
        private readonly object sync = new object();
        /// <summary>
        /// Received chunks in arrival order. Only the first chunk can be partly consumed.
        /// </summary>
        private readonly LinkedList<ArraySegment<byte>> chunks = new LinkedList<ArraySegment<byte>>();
        /// <summary>
        /// A one-shot wake-up that Signal replaces on each change. RunContinuationsAsynchronously
        /// keeps a waiting reader from resuming on the thread that completes the task.
        /// </summary>
        private TaskCompletionSource<bool> changed = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        /// <summary>
        /// The bytes held in chunks and not yet read.
        /// </summary>
        private int buffered;
        private bool endOfInput;
        private bool stopped;
        private IStopRequestHandler owner;

        public SshChannelReadStream(int capacity, ObjectLogger logger, ChannelStreamOptions flags)
        {
            this.capacity = capacity;
            this.logger = logger;
            this.flags = flags;
        }

        public void SetOwner(IStopRequestHandler owner)
        {
            this.owner = owner;
        }

        /// <summary>
        /// Free receive space.
        /// </summary>
        public int FreeSpace
        {
            get
            {
                lock (sync)
                {
                    // This clamps at zero because buffered can exceed capacity. For example, with
                    // a capacity of 32768 and 40000 bytes buffered, the result is 0, not -7232.
                    return Math.Max(0, capacity - buffered);
                }
            }
        }

        public bool TryAddData(ArraySequence<byte> data)
        {
            // The array is built before the lock is taken, so readers are not held up while it is
            // made.
            byte[] copy = data.ToArray();
            lock (sync)
            {
                // A false result tells the caller that data arrived after a stop or after the end
                // was marked. Nothing is buffered in that case.
                if (stopped || endOfInput)
                {
                    return false;
                }
                chunks.AddLast(new ArraySegment<byte>(copy));
                buffered += copy.Length;
            }
            // The signal is sent after the lock is released, so a woken reader can take the lock
            // at once.
            Signal();
            return true;
        }

        public bool TrySetEndOfInput()
        {
            lock (sync)
            {
                if (stopped || endOfInput)
                {
                    return false;
                }
                endOfInput = true;
            }
            Signal();
            return true;
        }

        /// <summary>
        /// A fresh source is installed under the lock before the old one is completed. Readers that
        /// captured the old task wake and check the state again, while later readers wait for the
        /// next change. If the completed task were kept, every later wait would return at once and
        /// the read loop would spin.
        /// </summary>
        private void Signal()
        {
            TaskCompletionSource<bool> current;
            lock (sync)
            {
                current = changed;
                changed = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            }
            current.TrySetResult(true);
        }

        public override async Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
        {
            // A count of zero returns 0 at once, without checking for a stop or waiting.
            if (count == 0)
            {
                return 0;
            }
            int read = 0;
            while (true)
            {
                Task wait;
                lock (sync)
                {
                    // The stop is checked before any buffered data is copied, so bytes still held
                    // after a stop are never returned.
                    if (stopped)
                    {
                        if ((flags & ChannelStreamOptions.QuietWhenStopped) != 0)
                        {
                            return 0;
                        }
                        throw new ObjectDisposedException(GetType().Name);
                    }
                    // The loop copies across chunks. For example, with chunks of 5 and 10 bytes
                    // and a count of 8, the first chunk gives 5 bytes and is removed, and the
                    // second gives 3. The second chunk is left at offset+3 with 7 bytes, and
                    // buffered drops by 8.
                    while (read < count && chunks.Count > 0)
                    {
                        ArraySegment<byte> chunk = chunks.First.Value;
                        int n = Math.Min(count - read, chunk.Count);
                        Buffer.BlockCopy(chunk.Array, chunk.Offset, buffer, offset + read, n);
                        read += n;
                        buffered -= n;
                        if (n < chunk.Count)
                        {
                            chunks.First.Value = new ArraySegment<byte>(chunk.Array, chunk.Offset + n, chunk.Count - n);
                        }
                        else
                        {
                            chunks.RemoveFirst();
                        }
                    }
                    // The read returns as soon as any bytes were copied, without filling count.
                    // Because the copy runs before this check, data buffered before the end is
                    // drained before 0 is returned.
                    if (read > 0 || endOfInput)
                    {
                        break;
                    }
                    // The task is captured under the same lock as the state check. A Signal that
                    // comes after the lock is released therefore completes this captured task, and
                    // the wake-up is not lost.
                    wait = changed.Task;
                }
                // A cancelled token throws OperationCanceledException. Bytes already buffered stay
                // for the next read.
                await wait.WaitAsync(cancellationToken).ConfigureAwait(false);
            }
            // The owner is told outside the lock, without waiting on it. It is told only when
            // bytes were actually read.
            if (read > 0 && (flags & ChannelStreamOptions.NotifyDataConsumed) != 0 && owner != null)
            {
                TaskUtils.FireAndForget(owner.OnDataConsumedAsync());
            }
            return read;
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            // This blocks the calling thread until the asynchronous read completes.
            return ReadAsync(buffer, offset, count, CancellationToken.None).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Ends pending and later reads.
        /// </summary>
        public Task StopIoAsync()
        {
            // Buffered chunks are not cleared here, but the check in ReadAsync makes them
            // unreadable from now on.
            lock (sync)
            {
                stopped = true;
            }
            // The signal wakes any reader that is waiting, so it sees the stop and returns 0 or
            // throws.
            Signal();
            return Task.CompletedTask;
        }

        /// <summary>
        /// This hides Stream.DisposeAsync rather than overriding it. A call through a Stream
        /// reference reaches the base method instead.
        /// </summary>
        public new Task DisposeAsync()
        {
            Dispose();
            return Task.CompletedTask;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // StopIoAsync completes synchronously, so its returned task needs no await.
                StopIoAsync();
                if (logger != null)
                {
                    logger.Write(LogLevel.Debug, "SSH", "SshChannelReadStream disposed.");
                }
            }
            base.Dispose(disposing);
        }

        public override bool CanRead
        {
            // This reads the flag without the lock. It turns false once stopped, even when data is
            // still buffered.
            get { return !stopped; }
        }

        public override bool CanSeek
        {
            get { return false; }
        }

        public override bool CanWrite
        {
            get { return false; }
        }

        public override long Length
        {
            get { throw new NotSupportedException(); }
        }

        public override long Position
        {
            get { throw new NotSupportedException(); }
            set { throw new NotSupportedException(); }
        }

        public override void Flush()
        {
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            throw new NotSupportedException();
        }

        public override void SetLength(long value)
        {
            throw new NotSupportedException();
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            throw new NotSupportedException();
        }
    }
}
