/*
 * Send side of a channel as a Stream: each write goes out as channel data (kind -1) or extended
 * data of type kind (1 = stderr), waiting for the client's window. A failed send asks the owner to
 * stop; with ChannelStreamOptions.QuietWhenStopped writes after a stop or a failure are dropped instead of throwing.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using dalvino;

namespace Rebex.Net
{
    internal class SshChannelWriteStream : Stream
    {
        private readonly IOutgoingChannel channel;
        private readonly IStopRequestHandler owner;
        private readonly ChannelStreamOptions flags;
        private readonly int kind;
        /// <summary>
        /// This source is cancelled once by StopIoAsync and linked into each write. A send that is
        /// waiting for the client's window then ends.
        /// </summary>
        private readonly CancellationTokenSource stop = new CancellationTokenSource();
        /// <summary>
        /// The value is 0 while running and 1 after a stop. It is an int so that Interlocked and
        /// Volatile can be used on it.
        /// </summary>
        private int stopped;

        public SshChannelWriteStream(IOutgoingChannel channel, IStopRequestHandler owner, OneShotLatch state, ChannelStreamOptions flags, int kind)
        {
            this.channel = channel;
            this.owner = owner;
            this.flags = flags;
            this.kind = kind;
        }

        public override async Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
        {
            bool quiet = (flags & ChannelStreamOptions.QuietWhenStopped) != 0;
            // This catches writes that start after a stop. A stop during a send ends that send
            // through the linked token instead.
            if (Volatile.Read(ref stopped) != 0)
            {
                if (quiet)
                {
                    return;
                }
                throw new ObjectDisposedException(GetType().Name);
            }
            ArraySequence<byte> data = new ArraySequence<byte>(buffer, offset, count);
            try
            {
                // The linked token cancels when either the caller's token or the stop source
                // cancels.
                using (CancellationTokenSource linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, stop.Token))
                {
                    // A send can take fewer bytes than offered and returns how many it sent, so
                    // the loop resends the rest. For example, 100 bytes might go as 60 and then
                    // 40.
                    while (!data.IsEmpty)
                    {
                        // A negative kind sends plain channel data. Any other value is used as the
                        // extended data type.
                        int sent = kind < 0
                            ? await channel.SendAsync(data, linked.Token).ConfigureAwait(false)
                            : await channel.SendExtendedAsync(kind, data, linked.Token).ConfigureAwait(false);
                        data = data.Skip(sent);
                    }
                }
            }
            catch (Exception)
            {
                // Any failure, including a cancellation by a stop or by the caller, asks the owner
                // to stop this stream. The request is fired without waiting on it.
                if (owner != null)
                {
                    TaskUtils.FireAndForget(owner.StopAsync(this));
                }
                // The caller's own cancellation is always rethrown. With QuietWhenStopped, a send
                // ended by StopIoAsync returns normally, and bytes already sent stay sent.
                if (!quiet || cancellationToken.IsCancellationRequested)
                {
                    throw;
                }
            }
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            WriteAsync(buffer, offset, count, CancellationToken.None).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Ends a write waiting for window and refuses later ones.
        /// </summary>
        public Task StopIoAsync()
        {
            // The exchange lets only the first call cancel the source. Later calls do nothing.
            if (Interlocked.Exchange(ref stopped, 1) == 0)
            {
                stop.Cancel();
            }
            return Task.CompletedTask;
        }

        public new Task DisposeAsync()
        {
            Dispose();
            return Task.CompletedTask;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                StopIoAsync();
            }
            base.Dispose(disposing);
        }

        public override void Flush()
        {
            // Every write is sent before it returns.
        }

        public override bool CanRead
        {
            get { return false; }
        }

        public override bool CanSeek
        {
            get { return false; }
        }

        public override bool CanWrite
        {
            get { return Volatile.Read(ref stopped) == 0; }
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

        public override int Read(byte[] buffer, int offset, int count)
        {
            throw new NotSupportedException();
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            throw new NotSupportedException();
        }

        public override void SetLength(long value)
        {
            throw new NotSupportedException();
        }
    }
}
