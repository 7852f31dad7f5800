/*
 * One channel of the SSH connection service (RFC 4254, sections 5 and 6) on the server side. It
 * keeps both windows: the client's (how much we may still send, raised by WINDOW_ADJUST) and ours
 * (how much the client may still send, re-opened through AdjustWindowAsync up to the handler's free space).
 * A session channel gets its handler from a shell, exec or subsystem request; data and EOF that
 * arrive before it are kept and handed over once it is started. exit-status, EOF and CLOSE are
 * each sent once.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using dalvino;
using Rebex;

namespace Rebex.Net
{
    internal class SshChannel : IOutgoingChannel, ISubSession
    {
        /// <summary>
        /// These are the RFC 4254 channel message numbers, from WINDOW_ADJUST (93) to
        /// CHANNEL_FAILURE (100).
        /// </summary>
        private const byte MsgWindowAdjust = 93;
        private const byte MsgData = 94;
        private const byte MsgExtendedData = 95;
        private const byte MsgEof = 96;
        private const byte MsgClose = 97;
        private const byte MsgRequest = 98;
        private const byte MsgSuccess = 99;
        private const byte MsgFailure = 100;

        private readonly SshConnectionService connection;
        private readonly int localId;
        /// <summary>
        /// The largest data payload this side accepts in one message; ReceiveDataAsync disconnects
        /// on a longer one.
        /// </summary>
        private readonly int maxPacket;
        private readonly object sync = new object();
        private uint remoteId;
        /// <summary>
        /// Counts the bytes we may still send. It is a long because each WINDOW_ADJUST adds an
        /// unsigned 32-bit amount.
        /// </summary>
        private long remoteWindow;
        private int remoteMaxPacket;
        /// <summary>
        /// Counts the bytes the client may still send. Received data and extended data lower it,
        /// and AdjustWindowAsync raises it.
        /// </summary>
        private int localWindow;
        private IAsyncSubSystem handler;
        /// <summary>
        /// Wakes senders that wait for window. A WINDOW_ADJUST completes the current source and
        /// installs a fresh one. A close or abort completes it and leaves it completed, so later
        /// waits end at once and find the channel closed.
        /// </summary>
        private TaskCompletionSource<bool> windowChanged = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        private bool eofSent;
        private bool closeSent;
        private bool closeReceived;
        private bool aborted;
        // Kept until a handler exists.
        private List<ArraySequence<byte>> pendingData;
        /// <summary>
        /// Records an EOF that came before a handler existed; StartHandlerAsync passes it on after
        /// the held data.
        /// </summary>
        private bool pendingEof;
        private string terminalType;
        private int columns;
        private int rows;
        private bool hasTerminal;

        public SshChannel(SshConnectionService connection, int localId, int localWindow, int maxPacket)
        {
            this.connection = connection;
            this.localId = localId;
            this.localWindow = localWindow;
            this.maxPacket = maxPacket;
            Environment = new Dictionary<string, string>();
        }

        /// <summary>
        /// Variables the client sent with env requests.
        /// </summary>
        public IDictionary<string, string> Environment { get; }

        public int ChannelId
        {
            get { return localId; }
        }

        public string ClientSoftwareIdentifier
        {
            get { return connection.Transport.ClientSoftwareIdentifier; }
        }

        public object Handler
        {
            get { return handler; }
        }

        internal bool IsClosed
        {
            get
            {
                lock (sync)
                {
                    // Closed once both sides have sent CLOSE, or after AbortAsync. A received
                    // CLOSE also sets closeSent.
                    return closeSent && closeReceived || aborted;
                }
            }
        }

        /// <summary>
        /// Takes the client's side of the channel from its open or open-confirmation message.
        /// </summary>
        internal void SetRemote(uint id, uint window, uint packetSize)
        {
            remoteId = id;
            remoteWindow = window;
            // A packet size above int.MaxValue is clamped to fit remoteMaxPacket, while the window
            // keeps its full range.
            remoteMaxPacket = (int)Math.Min(packetSize, int.MaxValue);
        }

        /// <summary>
        /// Binds a handler that already exists when the channel opens (tunnels).
        /// </summary>
        internal void SetHandler(IAsyncSubSystem channelHandler)
        {
            handler = channelHandler;
        }

        public Task<int> SendAsync(ArraySequence<byte> data, CancellationToken cancellationToken)
        {
            return SendDataAsync(-1, data, cancellationToken);
        }

        public Task<int> SendExtendedAsync(int dataType, ArraySequence<byte> data, CancellationToken cancellationToken)
        {
            return SendDataAsync(dataType, data, cancellationToken);
        }

        /// <summary>
        /// Sends as much of data as the client's window and packet size allow, waiting while the
        /// window is closed. dataType -1 is plain data, anything else extended data of that type.
        /// </summary>
        private async Task<int> SendDataAsync(int dataType, ArraySequence<byte> data, CancellationToken cancellationToken)
        {
            int count;
            while (true)
            {
                Task changed;
                lock (sync)
                {
                    if (closeSent || closeReceived || aborted)
                    {
                        throw new SshException(true, SshDisconnectReason.ByApplication, "Channel is closed.");
                    }
                    // Takes the smallest of the window, the client's packet limit and the data
                    // length. For example, with window 100, packet limit 32768 and 500 bytes of
                    // data, 100 bytes go now. The caller sends the other 400 later, using the
                    // count this method returns.
                    count = (int)Math.Min(Math.Min(remoteWindow, (long)remoteMaxPacket), (long)data.Length);
                    // Empty data passes through and returns 0 without sending anything. Otherwise
                    // a closed window sends the loop to wait outside the lock.
                    if (count > 0 || data.IsEmpty)
                    {
                        // The window is taken under the lock before sending, so concurrent senders
                        // can't spend the same bytes.
                        remoteWindow -= count;
                        break;
                    }
                    changed = windowChanged.Task;
                }
                // Cancellation throws from this wait, before any window has been taken.
                await changed.WaitAsync(cancellationToken).ConfigureAwait(false);
            }
            if (count == 0)
            {
                return 0;
            }
            // 16 bytes leave room for the header: message byte, channel id, type code and length
            // take 13 bytes at most.
            using (SshPacketBuffer packet = new SshPacketBuffer(count + 16))
            {
                if (dataType < 0)
                {
                    packet.WriteByte(MsgData);
                    packet.WriteUInt32(remoteId);
                }
                else
                {
                    packet.WriteByte(MsgExtendedData);
                    packet.WriteUInt32(remoteId);
                    packet.WriteInt32(dataType);
                }
                packet.WriteInt32(count);
                WriteSegments(packet, data.Slice(0, count));
                await connection.Transport.SendAsync(packet).ConfigureAwait(false);
            }
            return count;
        }

        /// <summary>
        /// Writes a multi-part sequence part by part, recursing until each part is a single array
        /// segment.
        /// </summary>
        private static void WriteSegments(SshPacketBuffer packet, ArraySequence<byte> data)
        {
            if (data.IsSingleSegment)
            {
                packet.WriteRaw(data.SegmentArray, data.SegmentOffset, data.Count);
                return;
            }
            foreach (ArraySequence<byte> segment in data.Parts)
            {
                WriteSegments(packet, segment);
            }
        }

        /// <summary>
        /// Re-opens the client's window up to the handler's free receive space. Small increases are
        /// held back while the client still has at least half of that space.
        /// </summary>
        public async Task AdjustWindowAsync()
        {
            int increase;
            lock (sync)
            {
                if (handler == null || closeSent || closeReceived || aborted)
                {
                    return;
                }
                int desired = handler.ReceiveWindow;
                increase = desired - localWindow;
                // For example, with desired 64K and localWindow 60K, the increase is 4K. That is
                // below 16K while 60K is at least 32K, so nothing is sent. With localWindow 20K
                // the increase is 44K, and it is sent.
                if (increase <= 0 || increase < desired / 4 && localWindow >= desired / 2)
                {
                    return;
                }
                // Raised under the lock before the message goes out, so a concurrent call computes
                // from the new value and doesn't grant the same space twice.
                localWindow += increase;
            }
            using (SshPacketBuffer packet = new SshPacketBuffer(16))
            {
                packet.WriteByte(MsgWindowAdjust);
                packet.WriteUInt32(remoteId);
                packet.WriteInt32(increase);
                await connection.Transport.SendAsync(packet).ConfigureAwait(false);
            }
        }

        public async Task CloseAsync(int? exitStatus)
        {
            bool sendStatus;
            bool sendEof;
            lock (sync)
            {
                // Runs once: the first caller sets closeSent. A later call, a received CLOSE or an
                // abort returns here at once.
                if (closeSent || aborted)
                {
                    return;
                }
                closeSent = true;
                sendStatus = exitStatus.HasValue && !closeReceived;
                sendEof = !eofSent && !closeReceived;
                eofSent = true;
            }
            // Wakes waiting senders, which then throw because closeSent is set.
            windowChanged.TrySetResult(true);
            if (sendStatus)
            {
                using (SshPacketBuffer packet = new SshPacketBuffer(64))
                {
                    packet.WriteByte(MsgRequest);
                    packet.WriteUInt32(remoteId);
                    packet.WriteString("exit-status");
                    // exit-status is sent with want-reply false, so no answer comes back.
                    packet.WriteBoolean(false);
                    packet.WriteInt32(exitStatus.Value);
                    await connection.Transport.SendAsync(packet).ConfigureAwait(false);
                }
            }
            if (sendEof)
            {
                await SendSimpleAsync(MsgEof).ConfigureAwait(false);
            }
            await SendSimpleAsync(MsgClose).ConfigureAwait(false);
            connection.Forget(this);
        }

        private async Task SendSimpleAsync(byte messageNumber)
        {
            using (SshPacketBuffer packet = new SshPacketBuffer(16))
            {
                packet.WriteByte(messageNumber);
                packet.WriteUInt32(remoteId);
                await connection.Transport.SendAsync(packet).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Handles a channel message (93 to 100) addressed to this channel. Never waits for the
        /// handler to stop: a close runs that on its own task.
        /// </summary>
        internal async Task HandleAsync(byte messageNumber, SshPacketBuffer packet)
        {
            switch (messageNumber)
            {
                case MsgWindowAdjust:
                    {
                        uint add = packet.ReadUInt32();
                        TaskCompletionSource<bool> changed;
                        lock (sync)
                        {
                            // The window is raised and the completion source swapped under one
                            // lock. Completing the old source outside the lock wakes every sender
                            // waiting now, while later waits use the new one.
                            remoteWindow += add;
                            changed = windowChanged;
                            windowChanged = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                        }
                        changed.TrySetResult(true);
                        break;
                    }
                case MsgData:
                    await ReceiveDataAsync(packet).ConfigureAwait(false);
                    break;
                case MsgExtendedData:
                    {
                        // Nothing reads client stderr: the data is dropped and its window given back.
                        packet.ReadUInt32();
                        // Only the length field is read, not the bytes. The window is charged
                        // anyway, and AdjustWindowAsync gives the space back once it falls far
                        // enough.
                        int length = packet.ReadInt32();
                        lock (sync)
                        {
                            localWindow -= length;
                        }
                        await AdjustWindowAsync().ConfigureAwait(false);
                        break;
                    }
                case MsgEof:
                    {
                        IAsyncSubSystem current;
                        lock (sync)
                        {
                            current = handler;
                            // Without a handler the EOF is only remembered; with one it is
                            // delivered at once.
                            pendingEof = current == null;
                        }
                        if (current != null)
                        {
                            await current.EndOfFileAsync().ConfigureAwait(false);
                        }
                        break;
                    }
                case MsgClose:
                    await ReceiveCloseAsync().ConfigureAwait(false);
                    break;
                case MsgRequest:
                    await HandleRequestAsync(packet).ConfigureAwait(false);
                    break;
                default:
                    // SUCCESS and FAILURE answer requests this side never sends with want-reply.
                    break;
            }
        }

        /// <summary>
        /// Copies the data into an array of its own from ReceiveBufferPool.Shared (the handler may return it
        /// there) and passes it on, or keeps it while there is no handler yet.
        /// </summary>
        private async Task ReceiveDataAsync(SshPacketBuffer packet)
        {
            int length = packet.ReadInt32();
            int start = packet.Position;
            // The length must fit in the packet after its field and must not exceed maxPacket;
            // otherwise the connection drops with a protocol error. Zero-length data is skipped
            // without touching the window.
            if (length < 0 || length > packet.Length - start)
            {
                throw new SshException(false, SshDisconnectReason.ProtocolError, "Malformed channel data.");
            }
            if (length > maxPacket)
            {
                throw new SshException(false, SshDisconnectReason.ProtocolError, "Channel packet too long.");
            }
            ArraySequence<byte> source = packet.GetSegment().Slice(start, length);
            // Moves the packet past the payload so the reader ends at the message's end.
            packet.Position = start + length;
            if (length == 0)
            {
                return;
            }
            byte[] chunk = ReceiveBufferPool.Shared.Rent(length);
            Buffer.BlockCopy(source.SegmentArray, source.SegmentOffset, chunk, 0, length);
            // The sequence covers only length bytes, whatever the size of the rented array.
            ArraySequence<byte> data = new ArraySequence<byte>(chunk, 0, length);
            IAsyncSubSystem current;
            lock (sync)
            {
                // The window is charged whether the data is delivered or held.
                localWindow -= length;
                current = handler;
                if (current == null)
                {
                    if (pendingData == null)
                    {
                        pendingData = new List<ArraySequence<byte>>();
                    }
                    pendingData.Add(data);
                    return;
                }
            }
            await current.ProcessAsync(data).ConfigureAwait(false);
        }

        private async Task ReceiveCloseAsync()
        {
            bool answer;
            IAsyncSubSystem current;
            lock (sync)
            {
                closeReceived = true;
                // Each side sends CLOSE once: we answer only if we haven't sent one and the
                // channel wasn't aborted. Setting closeSent makes a later CloseAsync return early.
                answer = !closeSent && !aborted;
                closeSent = true;
                current = handler;
            }
            windowChanged.TrySetResult(true);
            if (answer)
            {
                await SendSimpleAsync(MsgClose).ConfigureAwait(false);
            }
            connection.Forget(this);
            if (current != null)
            {
                // The handler is stopped and disposed on its own task, so HandleAsync returns
                // without waiting for it.
                TaskUtils.FireAndForget(StopHandlerAsync(current));
            }
        }

        /// <summary>
        /// Ends the channel without messages, when the session itself ends.
        /// </summary>
        internal Task AbortAsync()
        {
            IAsyncSubSystem current;
            lock (sync)
            {
                // Idempotent through aborted. Unlike a received close, it hands back the stop task
                // so the caller can await it.
                if (aborted)
                {
                    return Task.CompletedTask;
                }
                aborted = true;
                current = handler;
            }
            windowChanged.TrySetResult(true);
            return current != null ? StopHandlerAsync(current) : Task.CompletedTask;
        }

        private async Task StopHandlerAsync(IAsyncSubSystem current)
        {
            try
            {
                await current.StopAsync().ConfigureAwait(false);
            }
            finally
            {
                // DisposeAsync runs even when StopAsync throws.
                await current.DisposeAsync().ConfigureAwait(false);
            }
        }

        private async Task HandleRequestAsync(SshPacketBuffer packet)
        {
            // Reads the type and want-reply, then the fields of that type in RFC 4254 order.
            // Unknown types, and a shell, exec or subsystem request when a handler already exists,
            // answer FAILURE if a reply is wanted.
            string type = packet.ReadString();
            bool wantReply = packet.ReadBoolean();
            bool success = false;
            switch (type)
            {
                case "pty-req":
                    // Only the terminal type and character size are read; the rest of the request
                    // is left unread. The values are kept so a handler started later still gets
                    // them.
                    terminalType = packet.ReadString();
                    columns = packet.ReadInt32();
                    rows = packet.ReadInt32();
                    hasTerminal = true;
                    if (handler != null)
                    {
                        handler.SetTerminal(terminalType, columns, rows);
                    }
                    success = true;
                    break;
                case "window-change":
                    columns = packet.ReadInt32();
                    rows = packet.ReadInt32();
                    if (handler != null)
                    {
                        handler.SetTerminal(terminalType, columns, rows);
                    }
                    success = true;
                    break;
                case "env":
                    {
                        string name = packet.ReadString();
                        // A repeated name overwrites the earlier value.
                        Environment[name] = packet.ReadString();
                        success = true;
                        break;
                    }
                case "shell":
                case "exec":
                case "subsystem":
                    if (handler == null)
                    {
                        // A shell request has no argument, so a string is read only if bytes
                        // remain. For exec it is the command, and for subsystem the subsystem
                        // name.
                        string argument = packet.Position < packet.Length ? packet.ReadString() : null;
                        success = await StartHandlerAsync(type == "subsystem" ? argument : null, type == "exec" ? argument : null, wantReply).ConfigureAwait(false);
                        // Returns here because StartHandlerAsync has already sent the reply;
                        // falling through would answer twice.
                        return;
                    }
                    break;
            }
            if (wantReply)
            {
                await SendSimpleAsync(success ? MsgSuccess : MsgFailure).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Gets the handler from the user's modules (a null subsystem means the shell; exec passes
        /// the command), binds it, answers the request and starts it; then hands over what arrived
        /// meanwhile and opens the window to the handler's receive space.
        /// </summary>
        private async Task<bool> StartHandlerAsync(string subsystem, string command, bool wantReply)
        {
            string error;
            // A null handler means refusal: the error text is logged and FAILURE is sent if a
            // reply was wanted.
            IAsyncSubSystem created = connection.User.OpenSubsystemChannel(subsystem, command, out error);
            if (created == null)
            {
                connection.Transport.Log(LogLevel.Info, "Channel {0}: {1}", localId, error);
                if (wantReply)
                {
                    await SendSimpleAsync(MsgFailure).ConfigureAwait(false);
                }
                return false;
            }
            if (hasTerminal)
            {
                // Pty details from an earlier pty-req reach the handler before it initializes.
                created.SetTerminal(terminalType, columns, rows);
            }
            await created.InitializeAsync(this, command).ConfigureAwait(false);
            List<ArraySequence<byte>> data;
            bool eof;
            lock (sync)
            {
                // handler is set in the same lock that takes the held data and EOF, so nothing
                // stays behind in pendingData.
                handler = created;
                data = pendingData;
                pendingData = null;
                eof = pendingEof;
            }
            if (wantReply)
            {
                // SUCCESS goes out before StartAsync runs.
                await SendSimpleAsync(MsgSuccess).ConfigureAwait(false);
            }
            // Not awaited: a shell's start may run until its command ends.
            TaskUtils.FireAndForget(RunHandlerAsync(created));
            if (data != null)
            {
                foreach (ArraySequence<byte> chunk in data)
                {
                    await created.ProcessAsync(chunk).ConfigureAwait(false);
                }
            }
            if (eof)
            {
                await created.EndOfFileAsync().ConfigureAwait(false);
            }
            // The window opens last, after the held data has reached the handler.
            await AdjustWindowAsync().ConfigureAwait(false);
            return true;
        }

        /// <summary>
        /// Starts the handler; a failed start closes the channel.
        /// </summary>
        internal async Task RunHandlerAsync(IAsyncSubSystem current)
        {
            // A start failure is logged, not rethrown. The channel then closes without
            // exit-status, and the handler is stopped and disposed.
            try
            {
                await current.StartAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                connection.Transport.Log(LogLevel.Error, "Channel {0}: start failed: {1}", localId, ex);
                await CloseAsync(null).ConfigureAwait(false);
                await StopHandlerAsync(current).ConfigureAwait(false);
            }
        }
    }
}
