/*
 * The "ssh-connection" service (RFC 4254) that SshServerTransport.CreateConnectionService starts after user authentication: the
 * channel table, channel open (session, direct-tcpip) with confirmation or failure, the messages
 * of each channel, and the global requests. tcpip-forward and cancel-tcpip-forward are served by
 * the tunnelling part of this class (SshConnectionService.Forwarding.cs), which opens forwarded-tcpip channels
 * through OpenForwardedChannelAsync. Work that may wait (tunnel connects, handler stops) runs on
 * its own task, so the transport's receive loop never waits for another incoming packet.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Rebex;
using Rebex.Net;
using Rebex.Net.Protocols.Ssh.Packets;
using Rebex.Net.Servers;

namespace dalvino
{
    internal partial class SshConnectionService : SshConnectionServiceBase
    {
        /// <summary>
        /// SSH message numbers from RFC 4254: 80 to 82 are a global request and its success and
        /// failure answers, 90 to 92 a channel open and its confirmation and failure.
        /// </summary>
        private const byte MsgGlobalRequest = 80;
        private const byte MsgRequestSuccess = 81;
        private const byte MsgRequestFailure = 82;
        private const byte MsgChannelOpen = 90;
        private const byte MsgOpenConfirmation = 91;
        private const byte MsgOpenFailure = 92;
        /// <summary>
        /// Largest data packet accepted on a channel (the size OpenSSH uses). Larger values make
        /// some clients build packets they themselves refuse to send.
        /// </summary>
        private const int ChannelPacketSize = 32768;

        private readonly IAuthenticatedUser user;
        private readonly SshServerTransport transport;
        /// <summary>
        /// Open channels by local id; the lock on this dictionary also guards pendingOpens, lastId
        /// and closed.
        /// </summary>
        private readonly Dictionary<int, SshChannel> channels = new Dictionary<int, SshChannel>();
        /// <summary>
        /// Forwarded-tcpip opens already sent to the client and still awaiting its confirmation or
        /// failure, keyed by local channel id.
        /// </summary>
        private readonly Dictionary<int, TaskCompletionSource<bool>> pendingOpens = new Dictionary<int, TaskCompletionSource<bool>>();
        /// <summary>
        /// Starts at -1 so that the first channel receives id 0.
        /// </summary>
        private int lastId = -1;
        private bool closed;

        public SshConnectionService(IAuthenticatedUser user, SshServerTransport transport)
        {
            this.user = user;
            this.transport = transport;
        }

        internal IAuthenticatedUser User
        {
            get { return user; }
        }

        internal SshServerTransport Transport
        {
            get { return transport; }
        }

        internal ServerSession Session
        {
            // Null when the transport's WrappingSession is not a ServerSession.
            get { return transport.WrappingSession as ServerSession; }
        }

        internal override IEnumerable<ISubSession> GetSubSessions()
        {
            lock (channels)
            {
                // Returns a copy, so callers can enumerate it while channels are added or removed.
                return channels.Values.ToArray();
            }
        }

        internal override async Task HandleMessageAsync(byte messageNumber, SshPacketBuffer packet)
        {
            switch (messageNumber)
            {
                case MsgGlobalRequest:
                    await HandleGlobalRequestAsync(packet).ConfigureAwait(false);
                    return;
                case MsgRequestSuccess:
                case MsgRequestFailure:
                    // Answers to the transport's keep-alive requests.
                    return;
                case MsgChannelOpen:
                    await HandleOpenAsync(packet).ConfigureAwait(false);
                    return;
                case MsgOpenConfirmation:
                case MsgOpenFailure:
                    HandleOpenReply(messageNumber, packet);
                    return;
            }
            // Every remaining connection message begins with the recipient channel, which is this
            // side's local id.
            int id = packet.ReadInt32();
            SshChannel channel;
            lock (channels)
            {
                channels.TryGetValue(id, out channel);
            }
            if (channel == null)
            {
                // A late message for a channel that both sides have closed.
                transport.Log(LogLevel.Debug, "Message {0} for unknown channel {1} ignored.", messageNumber, id);
                return;
            }
            // The channel reads the rest of the packet, with the read position already past the
            // channel id.
            await channel.HandleAsync(messageNumber, packet).ConfigureAwait(false);
        }

        /// <summary>
        /// Stops every channel handler and the forwarding listeners; nothing is sent any more.
        /// </summary>
        internal override async Task CloseAsync()
        {
            SshChannel[] all;
            lock (channels)
            {
                // Setting closed under the same lock that AddChannel takes means no channel can be
                // added once the snapshot has been taken.
                closed = true;
                all = channels.Values.ToArray();
                channels.Clear();
                foreach (TaskCompletionSource<bool> open in pendingOpens.Values)
                {
                    // Each waiting OpenForwardedChannelAsync call resumes with false and returns
                    // without starting its handler.
                    open.TrySetResult(false);
                }
                pendingOpens.Clear();
            }
            foreach (SshChannel channel in all)
            {
                // A channel that fails to abort is only logged, so the remaining channels are
                // still aborted.
                try
                {
                    await channel.AbortAsync().ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    transport.Log(LogLevel.Debug, "Error while closing channel {0}: {1}", channel.ChannelId, ex);
                }
            }
            // Listeners stop only after every channel has been aborted.
            await StopForwardingAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// Removes a channel whose close has been both sent and received.
        /// </summary>
        internal void Forget(SshChannel channel)
        {
            if (!channel.IsClosed)
            {
                return;
            }
            lock (channels)
            {
                channels.Remove(channel.ChannelId);
            }
        }

        /// <summary>
        /// Adds a channel under the lowest free id; null once the service is closed.
        /// </summary>
        private SshChannel AddChannel(int localWindow)
        {
            lock (channels)
            {
                if (closed)
                {
                    return null;
                }
                // Searches upward from the last id handed out, wrapping from int.MaxValue to 0 and
                // skipping ids in use; with lastId 4 and ids 5 and 6 open, the new channel gets 7.
                int id = lastId;
                do
                {
                    id = id == int.MaxValue ? 0 : id + 1;
                }
                while (channels.ContainsKey(id));
                lastId = id;
                // The local window is the credit this side first grants the peer, while the
                // maximum packet is always ChannelPacketSize.
                SshChannel channel = new SshChannel(this, id, localWindow, ChannelPacketSize);
                channels.Add(id, channel);
                return channel;
            }
        }

        private void RemoveChannel(SshChannel channel)
        {
            lock (channels)
            {
                channels.Remove(channel.ChannelId);
            }
        }

        private async Task HandleGlobalRequestAsync(SshPacketBuffer packet)
        {
            string name = packet.ReadString();
            bool wantReply = packet.ReadBoolean();
            // The reply is built even when none is wanted; it is sent only if wantReply is set and
            // disposed in every case.
            SshPacketBuffer reply = new SshPacketBuffer(16);
            try
            {
                switch (name)
                {
                    case "tcpip-forward":
                        {
                            string address = packet.ReadString();
                            int port = (int)packet.ReadUInt32();
                            int bound = await StartForwardingAsync(address, port).ConfigureAwait(false);
                            // A negative result covers both a refused request and a failed bind.
                            if (bound < 0)
                            {
                                reply.WriteByte(MsgRequestFailure);
                            }
                            else
                            {
                                reply.WriteByte(MsgRequestSuccess);
                                // The port chosen by the server is reported when the client asked for any port.
                                if (port == 0)
                                {
                                    reply.WriteInt32(bound);
                                }
                            }
                            break;
                        }
                    case "cancel-tcpip-forward":
                        {
                            string address = packet.ReadString();
                            int port = (int)packet.ReadUInt32();
                            // False when no listener is stored under that address and port.
                            bool cancelled = await CancelForwardingAsync(address, port).ConfigureAwait(false);
                            reply.WriteByte(cancelled ? MsgRequestSuccess : MsgRequestFailure);
                            break;
                        }
                    default:
                        // keepalive@openssh.com and other requests this server does not know.
                        reply.WriteByte(MsgRequestFailure);
                        break;
                }
                if (wantReply)
                {
                    await transport.SendAsync(reply).ConfigureAwait(false);
                }
            }
            finally
            {
                reply.Dispose();
            }
        }

        private async Task HandleOpenAsync(SshPacketBuffer packet)
        {
            string type = packet.ReadString();
            // sender is the client's channel id and becomes the recipient of every reply; window
            // and maxPacket limit what this side may send on the channel.
            uint sender = packet.ReadUInt32();
            uint window = packet.ReadUInt32();
            uint maxPacket = packet.ReadUInt32();
            switch (type)
            {
                case "session":
                    {
                        // Without the NonZeroInitialWindowSize option the window opens only when a
                        // handler is bound.
                        SshChannel channel = AddChannel(transport.NonZeroInitialWindowSize ? ChannelPacketSize : 0);
                        if (channel == null)
                        {
                            // Once the service is closed, the open receives no answer at all.
                            return;
                        }
                        channel.SetRemote(sender, window, maxPacket);
                        // The confirmation repeats the window that was given to AddChannel, so the
                        // channel's own count matches what the client was told.
                        await SendConfirmationAsync(channel, sender, transport.NonZeroInitialWindowSize ? ChannelPacketSize : 0).ConfigureAwait(false);
                        return;
                    }
                case "direct-tcpip":
                    {
                        string host = packet.ReadString();
                        int port = (int)packet.ReadUInt32();
                        // The originator address and port are read past and not used.
                        packet.ReadString();
                        packet.ReadUInt32();
                        // Connecting may wait on the network, so it runs apart from the receive
                        // loop and the open is answered later from that task.
                        TaskUtils.FireAndForget(OpenDirectAsync(sender, window, maxPacket, host, port));
                        return;
                    }
                default:
                    await SendOpenFailureAsync(sender, SSH_OPEN_RESULT.SSH_OPEN_UNKNOWN_CHANNEL_TYPE, "Unknown channel type.").ConfigureAwait(false);
                    return;
            }
        }

        /// <summary>
        /// direct-tcpip: the tunnelling module decides and connects; its handler is bound, the
        /// channel confirmed and then the handler started.
        /// </summary>
        private async Task OpenDirectAsync(uint sender, uint window, uint maxPacket, string host, int port)
        {
            try
            {
                // Only an SshAuthenticationModule.AuthenticatedUser can open outgoing tunnels; any
                // other user is refused outright.
                SshAuthenticationModule.AuthenticatedUser authenticated = user as SshAuthenticationModule.AuthenticatedUser;
                if (authenticated == null)
                {
                    await SendOpenFailureAsync(sender, SSH_OPEN_RESULT.SSH_OPEN_ADMINISTRATIVELY_PROHIBITED, "Tunneling not allowed.").ConfigureAwait(false);
                    return;
                }
                ErrorOrValue<SSH_OPEN_RESULT, IAsyncSubSystem> result = await authenticated.OpenOutgoingTunnelAsync(host, port).ConfigureAwait(false);
                if (!result.IsSuccess || result.Value == null)
                {
                    // A success that carries no handler is reported as a connect failure, while an
                    // error result passes on its own reason.
                    SSH_OPEN_RESULT reason = result.IsSuccess ? SSH_OPEN_RESULT.SSH_OPEN_CONNECT_FAILED : result.Error;
                    // Only administratively prohibited gets its own text; every other reason is
                    // described as a connect failure.
                    await SendOpenFailureAsync(sender, reason, reason == SSH_OPEN_RESULT.SSH_OPEN_ADMINISTRATIVELY_PROHIBITED ? "Administratively prohibited." : "Connect failed.").ConfigureAwait(false);
                    return;
                }
                IAsyncSubSystem handler = result.Value;
                SshChannel channel = AddChannel(handler.ReceiveWindow);
                if (channel == null)
                {
                    // The service closed while the connect was running, so the handler is disposed
                    // and no answer is sent.
                    await handler.DisposeAsync().ConfigureAwait(false);
                    return;
                }
                channel.SetRemote(sender, window, maxPacket);
                // Binding and initializing before the confirmation means data the client sends
                // right after it already finds a handler; the handler is started only once the
                // confirmation has gone out.
                channel.SetHandler(handler);
                await handler.InitializeAsync(channel, null).ConfigureAwait(false);
                await SendConfirmationAsync(channel, sender, handler.ReceiveWindow).ConfigureAwait(false);
                // Awaited here, so this task lasts as long as the handler runs.
                await channel.RunHandlerAsync(handler).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // Failures are only logged; no open failure is sent from here.
                transport.Log(LogLevel.Info, "Opening direct-tcpip channel to {0}:{1} failed: {2}", host, port, ex);
            }
        }

        /// <summary>
        /// Opens a forwarded-tcpip channel to the client for a connection accepted by a forwarding
        /// listener. The handler is bound before the open is sent, since the client's data may follow
        /// its confirmation at once; on confirmation the handler is started and true is returned; false
        /// means the client refused (or the session is over).
        /// </summary>
        internal async Task<bool> OpenForwardedChannelAsync(string connectedAddress, int connectedPort, string originAddress, int originPort, IAsyncSubSystem handler)
        {
            // The local window advertised in the open is the handler's ReceiveWindow.
            SshChannel channel = AddChannel(handler.ReceiveWindow);
            if (channel == null)
            {
                return false;
            }
            channel.SetHandler(handler);
            await handler.InitializeAsync(channel, null).ConfigureAwait(false);
            // RunContinuationsAsynchronously keeps the code after the await below from running
            // inside HandleOpenReply on the receive loop.
            TaskCompletionSource<bool> confirmed = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            lock (channels)
            {
                // Registered before the open is sent, so a reply that arrives at once always finds
                // its entry.
                pendingOpens[channel.ChannelId] = confirmed;
            }
            using (SshPacketBuffer packet = new SshPacketBuffer(128))
            {
                packet.WriteByte(MsgChannelOpen);
                packet.WriteString("forwarded-tcpip");
                // The fields follow the forwarded-tcpip layout of RFC 4254: sender channel,
                // initial window, maximum packet, then the connected address and port, then the
                // originator address and port.
                packet.WriteInt32(channel.ChannelId);
                packet.WriteInt32(handler.ReceiveWindow);
                packet.WriteInt32(ChannelPacketSize);
                packet.WriteString(connectedAddress);
                packet.WriteInt32(connectedPort);
                packet.WriteString(originAddress);
                packet.WriteInt32(originPort);
                await transport.SendAsync(packet).ConfigureAwait(false);
            }
            if (!await confirmed.Task.ConfigureAwait(false))
            {
                // If CloseAsync has already cleared the table, this removal finds nothing.
                RemoveChannel(channel);
                return false;
            }
            // Not awaited, so the forwarding task returns as soon as the channel is confirmed.
            TaskUtils.FireAndForget(channel.RunHandlerAsync(handler));
            return true;
        }

        private void HandleOpenReply(byte messageNumber, SshPacketBuffer packet)
        {
            // The id is the recipient channel, this side's id for the open.
            int id = packet.ReadInt32();
            TaskCompletionSource<bool> open;
            SshChannel channel;
            lock (channels)
            {
                // A reply for an id with no pending open is ignored.
                if (!pendingOpens.TryGetValue(id, out open))
                {
                    return;
                }
                // Removed under the lock, so each pending open is completed only once.
                pendingOpens.Remove(id);
                channels.TryGetValue(id, out channel);
            }
            // A confirmation whose channel is already gone counts as a refusal, and the rest of
            // its packet is not read.
            if (messageNumber == MsgOpenConfirmation && channel != null)
            {
                // From here on, the client's channel id, window and maximum packet address and
                // limit everything this side sends on the channel.
                uint sender = packet.ReadUInt32();
                uint window = packet.ReadUInt32();
                uint maxPacket = packet.ReadUInt32();
                channel.SetRemote(sender, window, maxPacket);
                open.TrySetResult(true);
            }
            else
            {
                open.TrySetResult(false);
            }
        }

        /// <summary>
        /// recipient is the client's channel id; window is the initial credit this side grants the
        /// client.
        /// </summary>
        private async Task SendConfirmationAsync(SshChannel channel, uint recipient, int window)
        {
            using (SshPacketBuffer packet = new SshPacketBuffer(32))
            {
                packet.WriteByte(MsgOpenConfirmation);
                packet.WriteUInt32(recipient);
                packet.WriteInt32(channel.ChannelId);
                packet.WriteInt32(window);
                packet.WriteInt32(ChannelPacketSize);
                await transport.SendAsync(packet).ConfigureAwait(false);
            }
        }

        private async Task SendOpenFailureAsync(uint recipient, SSH_OPEN_RESULT reason, string description)
        {
            using (SshPacketBuffer packet = new SshPacketBuffer(64))
            {
                packet.WriteByte(MsgOpenFailure);
                packet.WriteUInt32(recipient);
                packet.WriteInt32((int)reason);
                packet.WriteString(description);
                // The language tag is sent empty.
                packet.WriteString(string.Empty);
                await transport.SendAsync(packet).ConfigureAwait(false);
            }
        }

        // The tunnelling part (SshConnectionService.Forwarding.cs) implements these.
        private partial Task<int> StartForwardingAsync(string address, int port);

        private partial Task<bool> CancelForwardingAsync(string address, int port);

        private partial Task StopForwardingAsync();
    }
}
