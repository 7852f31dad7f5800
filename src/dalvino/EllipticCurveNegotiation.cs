/*
 * Server side of elliptic-curve Diffie-Hellman, finished in a single round and optionally combined
 * with a post-quantum scheme. NegotiateAsync parses the client's init packet. GenerateSharedKey
 * makes a fresh curve key and derives the shared secret and the server's public value, and
 * ComputeExchangeHash hashes the transcript. The signed hash is then returned in one reply. When
 * postQuantumAlgorithm is set, the client's value is split into a post-quantum part and a curve
 * part, and the final secret is hashed from both secrets with hashAlgorithmId.
 */
using System;
using System.Threading.Tasks;

using Rebex.Net;
using Rebex.Security.Cryptography;

namespace dalvino
{
    /// <summary>
    /// Elliptic curve key exchange negotiation.
    /// </summary>
    internal class EllipticCurveNegotiation : KeyExchangeNegotiation {
        private readonly IKeyExchangeProvider protocol;

        // Shared secret (encoded).
        //
        private byte[] sharedSecret;

        // Exchange hash.
        //
        private byte[] exchangeHash;

        private readonly string curveName;
        private readonly string postQuantumAlgorithm;
        private readonly HashingAlgorithmId hashAlgorithmId;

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

        /// <summary>
        /// The transport.
        /// </summary>
        protected readonly SshServerTransport transport;
        /// <summary>
        /// The key-exchange algorithm.
        /// </summary>
        protected readonly IHostKeySigner algorithm;


        #region Constructor

        /// <summary>
        /// Initializes a new instance of the <see cref="EllipticCurveNegotiation"/> class.
        /// </summary>
        /// <param name="transport">The transport.</param>
        /// <param name="protocol">Protocol instance.</param>
        /// <param name="algorithm">The key-exchange algorithm.</param>
        /// <param name="curveName">The elliptic curve to use.</param>
        /// <param name="postQuantumAlgorithm">The post-quantum algorithm to combine with, or null.</param>
        /// <param name="hashAlgorithmId">The hash algorithm for the combined shared secret.</param>
        public EllipticCurveNegotiation(SshServerTransport transport, IKeyExchangeProvider protocol, IHostKeySigner algorithm, string curveName, string postQuantumAlgorithm = null, HashingAlgorithmId hashAlgorithmId = default(HashingAlgorithmId)) {
            // Nothing is validated here. hashAlgorithmId is read only when postQuantumAlgorithm is
            // not null, so its default value matters only in combined mode.
            this.transport = transport;
            this.protocol = protocol;
            this.algorithm = algorithm;
            this.curveName = curveName;
            this.postQuantumAlgorithm = postQuantumAlgorithm;
            this.hashAlgorithmId = hashAlgorithmId;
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
            // There is no group step: the single client packet is parsed straight into the
            // key-exchange data.
            KexEcdhInitMessage reply = new KexEcdhInitMessage(packetParser);

            // Generate shared key and encode in the same way as it is done in 'string' encoding.
            byte[] gexa, serverKey;
            // This sets sharedSecret and both public values, which ComputeExchangeHash needs, so
            // it must run first.
            this.GenerateSharedKey(reply, out gexa, out serverKey);

            // Get the host key.
            var publicKey = this.algorithm.GetPublicKey();

            // Compute exchange hash.
            this.ComputeExchangeHash(publicKey, gexa, serverKey);

            // Sign exchange hash.
            var hashSignature = this.algorithm.Sign(this.ExchangeHash);

            // Send Elliptic curve key exchange reply.
            KexEcdhReplyMessage req = new KexEcdhReplyMessage(publicKey, serverKey, hashSignature);

            // After this reply nothing else is expected, so the method returns false.
            await TaskUtils.ConfigureAwait(this.transport.SendMessageAsync(req), false);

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
        protected void GenerateSharedKey(KexEcdhInitMessage reply, out byte[] clientKey, out byte[] serverKey) {
            using (var dh = new AsymmetricKeyAlgorithm()) {
                // A new key pair on the named curve is generated for every negotiation.
                dh.GenerateKey(AsymmetricKeyAlgorithmId.ECDH, this.curveName);

                if (this.postQuantumAlgorithm != null) {
                    // The server's own curve public value is read first, because the combined
                    // server value is built from it.
                    var ownKey = dh.GetPublicValue();

                    clientKey = reply.GetClientValue();

                    int postQuantumKeySize = MLKemHelper.GetEncapsulationKeyLength(this.postQuantumAlgorithm);
                    // The client's value holds the post-quantum part first and the curve part
                    // after it. Example: a 132-byte value with a post-quantum size of 100 leaves a
                    // 32-byte curve key starting at offset 100.
                    int classicalKeySize = clientKey.Length - postQuantumKeySize;

                    // A value no longer than the post-quantum part is rejected. This covers a zero
                    // size, and also a negative one, which would otherwise fail in the array
                    // allocation below.
                    if (classicalKeySize < 1) {
                        throw new SshException(false, SshDisconnectReason.ProtocolError, "Wrong composite key exchange INIT packet.");
                    }

                    byte[] classicalKey = new byte[classicalKeySize];
                    byte[] postQuantumKey = new byte[postQuantumKeySize];

                    Array.Copy(clientKey, 0, postQuantumKey, 0, postQuantumKeySize);
                    Array.Copy(clientKey, postQuantumKeySize, classicalKey, 0, classicalKeySize);

                    // The KEM object is built from the client's post-quantum key, and Encapsulate
                    // outputs kemCipher and kSecret for the server side.
                    using (var pqKem = MLKemHelper.CreateEncapsulator(this.postQuantumAlgorithm, postQuantumKey)) {
                        byte[] kemCipher, kSecret;
                        pqKem.Encapsulate(out kemCipher, out kSecret);

                        // The server's public value is built by ByteArrayHelper.Concat from kemCipher and
                        // then ownKey, the same post-quantum-first order used to split the
                        // client's value.
                        serverKey = ByteArrayHelper.Concat(kemCipher, ownKey);

                        // The curve secret is computed only from the curve part of the client's
                        // value.
                        byte[] classicalSecret = dh.DeriveSharedSecret(classicalKey);

                        // Compute the final shared secret k = hash(s_classic,s_pq)
                        sharedSecret = HashingAlgorithm.ComputeHash(hashAlgorithmId, ByteArrayHelper.Concat(kSecret, classicalSecret));
                    }
                }
                else {
                    // Without a post-quantum scheme, the whole client value is the curve public
                    // key.
                    clientKey = reply.GetClientValue();

                    serverKey = dh.GetPublicValue();

                    // RFC 5656: Encode shared secret as in 'mpint' encoding
                    byte[] secret = dh.DeriveSharedSecret(clientKey);
                    // Encoded with ByteArrayHelper.ToMpint, as the plain Diffie-Hellman negotiation also does.
                    this.sharedSecret = ByteArrayHelper.ToMpint(secret);
                }
            }
        }

        /// <summary>
        /// Computes and sets exchange hash.
        /// </summary>
        protected void ComputeExchangeHash(byte[] hostKey, byte[] clientKey, byte[] serverKey) {
            // Same transcript order as plain Diffie-Hellman but with no group fields. The host key
            // and both public values are written with WriteBinary here.
            var output = new SshPacketBuffer();

            output.WriteBinary(this.clientVersion);
            output.WriteBinary(this.serverVersion);
            output.WriteBinary(this.clientKexInit);
            output.WriteBinary(this.serverKexInit);
            output.WriteBinary(hostKey);
            output.WriteBinary(clientKey);
            output.WriteBinary(serverKey);
            // In combined mode the secret is the raw hash output, written with WriteBinary. In plain
            // mode the ToMpint-encoded secret is written with WriteMpint. Changing either choice makes
            // the hash differ from the client's.
            if (this.postQuantumAlgorithm != null) {
                output.WriteBinary(this.sharedSecret);
            }
            else {
                output.WriteMpint(this.sharedSecret);
            }

            // Depends on hashAlgorithm having been stored by OnNegotiatedAsync beforehand. Only
            // the first Length bytes of the buffer are hashed.
            exchangeHash = this.hashAlgorithm.ComputeHash(output.GetBuffer(), 0, output.Length);
        }

        #endregion
    }
}
