/*
 * Server side of Diffie-Hellman key exchange, in two modes chosen by the constructor. The
 * four-argument constructor fixes the group parameters from a key size and expects a single client
 * packet. The three-argument constructor runs group exchange: the first packet is a size request,
 * answered with a chosen P and G, and the second carries the client's public value. Both modes end
 * the same way: derive the shared secret, hash the transcript into the exchange hash, sign it with
 * the host key and send the reply. packetCounter, groupRequest and parameters carry state from the
 * first group-exchange call to the second.
 */
using System;
using System.Threading.Tasks;

using Rebex.Net;
using Rebex.Security.Cryptography;

namespace dalvino
{
    /// <summary>
    /// Negotiates Diffie-Hellman key-exchange, including <a href="http://tools.ietf.org/html/rfc4419">RFC 4419</a> group exchange.
    /// </summary>
    internal class DiffieHellmanNegotiation : KeyExchangeNegotiation {
        private readonly bool isGroupExchange;

        // Shared secret (encoded).
        //
        private byte[] sharedSecret;

        // Exchange hash.
        //
        private byte[] exchangeHash;

        // DH parameters
        //
        private Rebex.Security.Cryptography.DiffieHellmanParameters parameters;
        private readonly IKeyExchangeProvider protocol;
        private KexDhGexRequestMessage groupRequest;

        /// <summary>
        /// In Diffie-Hellman key exchange, the shared secret if directly sent to the hash function.
        /// </summary>
        public override byte[] SharedSecret {
            get {
                return sharedSecret;
            }
        }

        /// <summary>
        /// Gets the exchange hash.
        /// </summary>
        public override byte[] ExchangeHash {
            get {
                return exchangeHash;
            }
        }

        #region Fields

        /// <summary>
        /// The transport.
        /// </summary>
        protected readonly SshServerTransport transport;

        /// <summary>
        /// The key-exchange algorithm.
        /// </summary>
        protected readonly IHostKeySigner algorithm;

        // Packet counter
        //
        private int packetCounter;

        #endregion

        #region Constructor

        /// <summary>
        /// Initializes a new instance of the <see cref="DiffieHellmanNegotiation"/> class.
        /// </summary>
        /// <param name="transport">The transport.</param>
        /// <param name="protocol">Protocol instance.</param>
        /// <param name="algorithm">The key-exchange algorithm.</param>
        /// <param name="keySize">The Diffie-Hellman key size to use.</param>
        public DiffieHellmanNegotiation(SshServerTransport transport, IKeyExchangeProvider protocol, IHostKeySigner algorithm, int keySize)
            : this(transport, protocol, algorithm) {
            // The chained constructor has just set isGroupExchange to true. Setting it to false
            // here, which a readonly field allows inside a constructor, switches this instance to
            // fixed parameters.
            this.isGroupExchange = false;
            // Because parameters are set here, NegotiateAsync never runs group selection in this
            // mode.
            this.parameters = ModpGroups.GetParameters(keySize);

        }

        /// <summary>
        /// Initializes a new instance of the <see cref="DiffieHellmanNegotiation"/> class.
        /// </summary>
        /// <param name="transport">The transport.</param>
        /// <param name="protocol">Protocol instance.</param>
        /// <param name="algorithm">The key-exchange algorithm.</param>
        public DiffieHellmanNegotiation(SshServerTransport transport, IKeyExchangeProvider protocol, IHostKeySigner algorithm) {
            // In group exchange, parameters stay unset until the first NegotiateAsync call picks a
            // size.
            this.isGroupExchange = true;
            this.transport = transport;
            this.protocol = protocol;
            this.algorithm = algorithm;
        }

        #endregion

        #region Public methods

        /// <summary>
        /// Processes the key-exchange negotiation packet.
        /// </summary>
        /// <param name="initPacket">The key-exchange negotiation packet received from the client.</param>
        /// <param name="packetParser">The packet parser.</param>
        /// <returns>
        /// True if the negotiation has been started.
        /// </returns>
        public override async Task<bool> NegotiateAsync(KexMessageNumber initPacket, SshPacketBuffer packetParser) {
            // Only the first call in group mode takes this branch. Fixed mode always skips it,
            // because isGroupExchange is false and packetCounter stays 0.
            if (this.packetCounter == 0 && this.isGroupExchange) {
                // Select group size and send the group parameters.
                KexMessageNumber expectedInitPacket;
                // The request packet type decides which packet type the group reply is sent as:
                // DhInit and GexRequest map to DhReply, GexRequestVariant maps to GexGroupVariant, and any other type ends the
                // exchange with an SshException.
                switch (initPacket) {
                    case KexMessageNumber.DhInit:
                    case KexMessageNumber.GexRequest:
                        expectedInitPacket = KexMessageNumber.DhReply;
                        break;
                    case KexMessageNumber.GexRequestVariant:
                        expectedInitPacket = KexMessageNumber.GexGroupVariant;
                        break;
                    default:
                        throw new SshException(true, SshDisconnectReason.ProtocolError, "Unexpected packet received.");
                }

                // groupRequest is kept in a field because ComputeExchangeHash reads its sizes and
                // its IsOldFormat flag during the second call.
                this.groupRequest = new KexDhGexRequestMessage(packetParser, initPacket);

                int[] acceptedSizes = this.protocol.GetDiffieHellmanKeySizes();
                int preferredSize = this.groupRequest.PreferredSize;
                int finalSize = 0;
                // Scans acceptedSizes in their given order and keeps the last size within
                // MinSize..MaxSize. It stops at the first in-range size that is at least PreferredSize.
                // Example: sizes {1024, 2048, 4096}, bounds 1024..8192, preferred 2048 gives 1024,
                // then 2048, and stops. With preferred 8192 it ends at 4096. If no size is in
                // range, the result stays 0.
                for (int j = 0; j < acceptedSizes.Length; j++) {
                    int value = acceptedSizes[j];
                    if (this.groupRequest.MinSize <= value && value <= this.groupRequest.MaxSize) {
                        //We want higher bit available (RFC 4419)
                        finalSize = value;
                        if (finalSize >= preferredSize)
                            break;
                    }
                }

                // Fails when no accepted size fits or when TryGetDiffieHellmanParameters provides no parameters for the
                // chosen size. Short-circuit evaluation means TryGetDiffieHellmanParameters is only called with a nonzero
                // size.
                if (finalSize == 0 || !this.protocol.TryGetDiffieHellmanParameters(finalSize, out this.parameters)) {
                    throw new SshException(true, SshDisconnectReason.ProtocolError, StringHelper.Format("Requested key size [{0},{1},{2}] is not supported.", groupRequest.MinSize, groupRequest.PreferredSize, groupRequest.MaxSize));
                }

                this.transport.Log(Rebex.LogLevel.Debug, "Using {0}-bit ephemeral Diffie-Hellman key.", finalSize);
                // The chosen P and G go out in the packet type picked by the switch above.
                var req = new KexDhGexGroupMessage(this.parameters.P, this.parameters.G, expectedInitPacket);

                await TaskUtils.ConfigureAwait(this.transport.SendMessageAsync(req), false);

                // The counter rises only after the send has completed, so the next call takes the
                // reply path.
                this.packetCounter++;

                // True after the group reply; the final step below returns false once the signed
                // reply has been sent.
                return true;
            }

            DhClientInitMessage reply;

            // In the second step, group exchange accepts only GexInit and fixed mode accepts only
            // DhInit; each is parsed by its own reply class.
            if (this.isGroupExchange) {
                if (initPacket != KexMessageNumber.GexInit) {
                    throw new SshException(true, SshDisconnectReason.ProtocolError, "Unexpected packet received.");
                }

                reply = new KexDhGexInitMessage(packetParser);
            }
            else {
                if (initPacket != KexMessageNumber.DhInit) {
                    throw new SshException(true, SshDisconnectReason.ProtocolError, "Unexpected packet received.");
                }

                reply = new KexDhInitMessage(packetParser);
            }

            // Generate shared key and encode in the same way
            // as it is done in 'string' encoding.
            byte[] gexa, hahk;
            // This must run before ComputeExchangeHash, because it sets sharedSecret and produces
            // both public values that the hash includes.
            this.GenerateSharedKey(reply, out gexa, out hahk);

            // Get the host key.
            var publicKey = this.algorithm.GetPublicKey();

            // Compute exchange hash.
            this.ComputeExchangeHash(publicKey, gexa, hahk);

            // Sign exchange hash.
            var hashSignature = this.algorithm.Sign(this.ExchangeHash);

            // Send Diffie-Hellman key exchange reply.
            OutgoingMessage req2;

            // Only the packet class depends on the mode. Both carry the host key, the server's
            // public value and the signature over the exchange hash.
            if (this.isGroupExchange) {
                req2 = new KexDhGexReplyMessage(publicKey, hahk, hashSignature);
            }
            else {
                req2 = new KexDhReplyMessage(publicKey, hahk, hashSignature);
            }

            await TaskUtils.ConfigureAwait(this.transport.SendMessageAsync(req2), false);

            // False signals that this negotiation expects no further packets.
            return false;
        }
        #endregion

        #region Protected methods

        /// <summary>
        /// Generates shared key.
        /// </summary>
        /// <param name="reply">Packet from the client.</param>
        /// <param name="clientKey">The client's public value.</param>
        /// <param name="serverKey">The server's public value.</param>
        protected void GenerateSharedKey(DhClientInitMessage reply, out byte[] clientKey, out byte[] serverKey) {
            using (var dh = new AsymmetricKeyAlgorithm()) {
                // Uses the parameters fixed by the constructor, or those chosen by TryGetDiffieHellmanParameters in the
                // first group-exchange call.
                dh.ImportKey(this.parameters);

                clientKey = reply.ClientPublicValue;

                var secret = dh.DeriveSharedSecret(clientKey);

                // Encode share secret and compute exchange hash.
                this.sharedSecret = ByteArrayHelper.ToMpint(secret);

                // The server's public value is read before the using block disposes the algorithm
                // object.
                serverKey = dh.GetPublicValue();
            }
        }

        /// <summary>
        /// Computes and sets exchange hash.
        /// </summary>
        protected void ComputeExchangeHash(byte[] hostKey, byte[] clientKey, byte[] serverKey) {
            // Field order follows the SSH exchange-hash definition: client version, server
            // version, client KEXINIT, server KEXINIT and host key, then group fields, both public
            // values and the secret. Any reordering makes the hash differ from the client's, so
            // the signature would fail to verify.
            var output = new SshPacketBuffer();

            output.WriteBinary(this.clientVersion);
            output.WriteBinary(this.serverVersion);
            output.WriteBinary(this.clientKexInit);
            output.WriteBinary(this.serverKexInit);
            output.WriteBinary(hostKey);

            if (this.isGroupExchange) {
                // When IsOldFormat is set, only the preferred size is hashed. Otherwise the lower bound,
                // preferred size and upper bound are hashed in that order, matching the request
                // that was received.
                if (!this.groupRequest.IsOldFormat) {
                    output.WriteInt32(this.groupRequest.MinSize);
                }

                output.WriteInt32(this.groupRequest.PreferredSize);

                if (!this.groupRequest.IsOldFormat) {
                    output.WriteInt32(this.groupRequest.MaxSize);
                }

                output.WriteMpint(this.parameters.P);
                output.WriteMpint(this.parameters.G);
            }

            output.WriteMpint(clientKey);
            output.WriteMpint(serverKey);
            // sharedSecret was already encoded in GenerateSharedKey and is written as is.
            output.WriteBinary(this.sharedSecret);

            // hashAlgorithm is null until SetHashData has run, so this step depends on
            // OnNegotiatedAsync having been called first. Only the first Length bytes of the buffer
            // are hashed.
            exchangeHash = this.hashAlgorithm.ComputeHash(output.GetBuffer(), 0, output.Length);
        }
        #endregion
    }
}
