/*
 * Server-side session that draws its settings, host keys and handler from an ISessionHost provider. CreateKeyExchange
 * turns a negotiated key-exchange name and host-key algorithm into an exchange object. CreateConnectionService
 * accepts only the connection service. CreateAuthenticationService builds a SshAuthenticationService handler that carries the name stored
 * through Banner, so Banner must be set before CreateAuthenticationService if the handler is to see it. The remaining
 * overrides forward to the provider and pass this session along.
 */
using System;
using System.Threading.Tasks;
using Rebex.Net;
using Rebex.Net.Servers.Core;

namespace dalvino
{
    internal class SshServerTransport : SshTransport
    {
        /// <summary>
        /// Never null once construction finishes. Each override reaches the options through GetKeyExchangeProvider
        /// every time, with nothing cached.
        /// </summary>
        private readonly ISessionHost provider;

        private int number;

        private string name;

        public int MaxAuthenticationAttempts
        {
            get
            {
                return number;
            }
            set
            {
                number = value;
            }
        }

        public string Banner
        {
            get
            {
                return name;
            }
            set
            {
                name = value;
            }
        }

        internal override bool OffersStrictKex => provider.GetKeyExchangeProvider().OffersStrictKex;

        protected override Task<NegotiationResponse> GetPreNegotiationResponseAsync(bool flag)
        {
            return provider.GetPreNegotiationResponseAsync(this, flag);
        }

        /// <summary>
        /// Uses TransportMode.FullSession, the same value this session passes to its base constructor.
        /// </summary>
        internal override KexInitMessage CreateKexInit(string algorithmName, bool option)
        {
            return new KexInitMessage(provider.GetKeyExchangeProvider(), this, TransportMode.FullSession, algorithmName, option);
        }

        internal override KeyExchangeNegotiation CreateKeyExchange(string keyExchangeAlgorithm, string hostKeyAlgorithm)
        {
            // The host key is looked up before the exchange name is checked. A missing key
            // therefore throws even for a name the switch would not recognise.
            IKeyExchangeProvider serverOptions = provider.GetKeyExchangeProvider();
            IHostKeySigner serverKey = serverOptions.GetHostKeySigner(hostKeyAlgorithm);
            if (serverKey == null)
            {
                throw new SshException(false, SshDisconnectReason.KeyExchangeFailed, "Server key not found.");
            }
            // Matching is exact and case-sensitive. Elliptic names become a EllipticCurveNegotiation with the
            // identifier string shown, and fixed-group names become a DiffieHellmanNegotiation with the number shown.
            // Names that share a case, such as the two curve25519 spellings or group14 with sha1
            // or sha256, receive identical arguments.
            switch (keyExchangeAlgorithm)
            {
                case "ecdh-sha2-nistp256":
                    return new EllipticCurveNegotiation(this, serverOptions, serverKey, "1.2.840.10045.3.1.7");
                case "ecdh-sha2-nistp384":
                    return new EllipticCurveNegotiation(this, serverOptions, serverKey, "1.3.132.0.34");
                case "ecdh-sha2-nistp521":
                    return new EllipticCurveNegotiation(this, serverOptions, serverKey, "1.3.132.0.35");
                case "ecdh-sha2-1.3.132.0.10":
                    return new EllipticCurveNegotiation(this, serverOptions, serverKey, "1.3.132.0.10");
                case "curve25519-sha256@libssh.org":
                case "curve25519-sha256":
                    return new EllipticCurveNegotiation(this, serverOptions, serverKey, "1.3.101.110");
                case "diffie-hellman-group1-sha1":
                    return new DiffieHellmanNegotiation(this, serverOptions, serverKey, 2);
                case "diffie-hellman-group14-sha256":
                case "diffie-hellman-group14-sha1":
                    return new DiffieHellmanNegotiation(this, serverOptions, serverKey, 14);
                case "diffie-hellman-group15-sha512":
                    return new DiffieHellmanNegotiation(this, serverOptions, serverKey, 15);
                case "diffie-hellman-group16-sha512":
                    return new DiffieHellmanNegotiation(this, serverOptions, serverKey, 16);
                case "diffie-hellman-group17-sha512":
                    return new DiffieHellmanNegotiation(this, serverOptions, serverKey, 17);
                case "diffie-hellman-group18-sha512":
                    return new DiffieHellmanNegotiation(this, serverOptions, serverKey, 18);
                // Both group-exchange names use the DiffieHellmanNegotiation constructor that takes no number.
                case "diffie-hellman-group-exchange-sha256":
                case "diffie-hellman-group-exchange-sha1":
                    return new DiffieHellmanNegotiation(this, serverOptions, serverKey);
                // The hybrid names add a second identifier string and an explicit hash. The first
                // two use SHA256 and the last uses SHA384.
                case "mlkem768x25519-sha256":
                    return new EllipticCurveNegotiation(this, serverOptions, serverKey, "1.3.101.110", "2.16.840.1.101.3.4.4.2", Rebex.Security.Cryptography.HashingAlgorithmId.SHA256);
                case "mlkem768nistp256-sha256":
                    return new EllipticCurveNegotiation(this, serverOptions, serverKey, "1.2.840.10045.3.1.7", "2.16.840.1.101.3.4.4.2", Rebex.Security.Cryptography.HashingAlgorithmId.SHA256);
                case "mlkem1024nistp384-sha384":
                    return new EllipticCurveNegotiation(this, serverOptions, serverKey, "1.3.132.0.34", "2.16.840.1.101.3.4.4.3", Rebex.Security.Cryptography.HashingAlgorithmId.SHA384);
                default:
                    // An unlisted name returns null instead of throwing, so callers must handle
                    // null.
                    return null;
            }
        }

        internal override SshAuthenticationServiceBase CreateAuthenticationService()
        {
            SshAuthenticationService handler = new SshAuthenticationService(this, provider);
            // name is still null here if Banner was never set.
            handler.SetBanner(name);
            return handler;
        }

        internal SshConnectionServiceBase CreateConnectionService(string serviceName, IAuthenticatedUser context)
        {
            // String inequality is ordinal and case-sensitive, so any other service name throws,
            // and so does null.
            if (serviceName != "ssh-connection")
            {
                throw new SshException(true, SshDisconnectReason.ServiceNotAvailable, "Service not supported by the server.");
            }
            return new SshConnectionService(context, this);
        }

        /// <summary>
        /// The null checks run only after the base constructor has already received channel. The
        /// base is always given TransportMode.FullSession, whatever ownerType is.
        /// </summary>
        public SshServerTransport(ISessionChannel channel, System.Net.EndPoint localEndPoint, System.Net.EndPoint remoteEndPoint, Type ownerType, int optionA, int optionB, ISessionHost provider, SshParameters parameters)
            : base(channel, localEndPoint, remoteEndPoint, ownerType, optionA, optionB, TransportMode.FullSession, parameters)
        {
            if (channel == null)
            {
                throw new ArgumentNullException("channel");
            }
            if (provider == null)
            {
                throw new ArgumentNullException("provider");
            }
            this.provider = provider;
        }
    }
}
