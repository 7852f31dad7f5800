/*
 * Abstract base for one server-side key exchange. Subclasses handle each incoming exchange packet
 * in NegotiateAsync and expose the resulting SharedSecret and ExchangeHash. Before NegotiateAsync
 * reaches the hashing step, OnNegotiatedAsync (through SetHashData) must have stored the hash
 * algorithm, both version strings and both KEXINIT messages, because subclasses read these
 * protected fields when they build the exchange hash. Disposal runs its core work at most once,
 * guarded by an interlocked counter that CheckDisposed also reads.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

using Rebex.Net;
using Rebex.Security.Cryptography;

namespace dalvino
{
    /// <summary>
    /// Base class of key-exchange negotiation.
    /// </summary>
    internal abstract class KeyExchangeNegotiation : IDisposableAsync {
        private const int NotDisposed = 0;
        private const int Disposed = 1;

        // Hash algorithm used for generation.
        //
        protected HashingAlgorithm hashAlgorithm;

        // Client's version string (encoded).
        //
        protected byte[] clientVersion;

        // Server's version string (encoded).
        //
        protected byte[] serverVersion;

        // Client's KEXINIT message (encoded).
        //
        protected byte[] clientKexInit;

        // Server's KEXINIT message (encoded).
        //
        protected byte[] serverKexInit;

        // Dispose counter
        //
        // 0 = not disposed.
        // 1 or more = disposed.
        private int disposeCounter;

        #region Public properties

        /// <summary>
        /// Gets shared secret (K).
        /// </summary>
        public abstract byte[] SharedSecret { get; }

        /// <summary>
        /// Gets exchange hash (H).
        /// </summary>
        public abstract byte[] ExchangeHash { get; }

        #endregion

        #region Public methods
        /// <summary>
        /// Processes a key-exchange packet.
        /// </summary>
        public abstract Task<bool> NegotiateAsync(KexMessageNumber packetType, SshPacketBuffer packetParser);

        /// <summary>
        /// Passes the data needed for the exchange hash to the object.
        /// </summary>
        /// <param name="hashAlgorithm">Hash algorithm to use.</param>
        /// <param name="clientVersion">Client's version string.</param>
        /// <param name="serverVersion">Server's version string.</param>
        /// <param name="clientKexInit">Client's KEXINIT message.</param>
        /// <param name="serverKexInit">Server's KEXINIT message.</param>
        public virtual Task OnNegotiatedAsync(HashingAlgorithm hashAlgorithm, byte[] clientVersion, byte[] serverVersion, byte[] clientKexInit, byte[] serverKexInit) {
            // The base only records the data and finishes at once. Overrides can add their own
            // work but should still store these values, since the exchange hash depends on them.
            SetHashData(hashAlgorithm, clientVersion, serverVersion, clientKexInit, serverKexInit);
            return TaskEx.CompletedTask;
        }
        #endregion

        #region Protected methods

        /// <summary>
        /// Sets the hash data from key exchange after negotiation.
        /// </summary>
        protected void SetHashData(HashingAlgorithm hashAlgorithm, byte[] clientVersion, byte[] serverVersion, byte[] clientKexInit, byte[] serverKexInit) {
            // Each array is kept as passed in; these are the inputs to the exchange hash in
            // subclasses.
            this.hashAlgorithm = hashAlgorithm;
            this.clientVersion = clientVersion;
            this.serverVersion = serverVersion;
            this.clientKexInit = clientKexInit;
            this.serverKexInit = serverKexInit;
        }

        #endregion

        #region Disposing stuff

        /// <summary>
        /// Disposes the negotiation.
        /// </summary>
        public async Task DisposeAsync() {
            // Interlocked.Increment lets only the caller that moves the counter from 0 to 1 run
            // DisposeCoreAsync, even under concurrent calls. Later calls only raise the counter
            // further and return.
            if (Interlocked.Increment(ref this.disposeCounter) == 1) {
                await TaskUtils.ConfigureAwait(this.DisposeCoreAsync(), false);

                // Finalization is suppressed only after the core disposal has completed.
                GC.SuppressFinalize(this);
            }
        }

        /// <summary>
        /// By default there is nothing to release; subclasses override this to free their own
        /// resources.
        /// </summary>
        protected virtual Task DisposeCoreAsync() {
            return TaskEx.Completed;
        }

        /// <summary>
        /// Throws <see cref="ObjectDisposedException"/> if the class was disposed.
        /// </summary>
        [Conditional("DEBUG")]
        protected void CheckDisposed() {
            // Because of the Conditional("DEBUG") attribute, calls to this method are dropped
            // unless DEBUG is defined where they are made. Any counter value of 1 or more counts
            // as disposed.
            if (this.disposeCounter >= 1) {
                throw new ObjectDisposedException("Negotiation");
            }
        }

        #endregion
    }
}
