/*
 * Decides SSH user authentication for one session and one requested user name. InitializeAsync must run
 * first: it asks the server for the user's allowed methods, intersects them with the SSH settings
 * and fixes the list offered to the client. Each credential check (password, public key, SSPI)
 * goes through AuthenticateAsync, which calls the server's user store and pins the first user
 * returned, so later steps of a multi-step login must name the same user. A full success returns
 * an AuthenticatedUser, a partial success drops the used method and returns the rest, and a public
 * key query keeps its result until the signed request arrives.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Rebex;
using Rebex.Net;
using Rebex.Net.Servers;
using Rebex.Net.Servers.Core;
using Rebex.Security.Cryptography;

namespace dalvino {
    /// <summary>
    /// One instance serves one session and one user name, and the fields below carry state across
    /// the client's successive requests, so the calls depend on each other's order.
    /// </summary>
    internal class SshAuthenticationModule : IAuthenticationModule {
        private readonly FileServer server;
        private readonly ServerModuleHost moduleHost;
        private readonly ServerSession session;
        private readonly EndPoint remoteEndPoint;
        private readonly string serviceName;
        private readonly string userName;
        /// <summary>
        /// Set only after InitializeAsync finishes a store lookup; for any service other than ssh-connection
        /// it stays false, so InitializeAsync repeats that check on every call.
        /// </summary>
        private bool initialized;
        private bool authenticationAllowed;
        /// <summary>
        /// Method names still offered; each partial success removes entries, so the list shrinks as
        /// a multi-step login goes on.
        /// </summary>
        private IList<string> availableMethods;
        /// <summary>
        /// Kerberos and NTLM flags allowed by both the store and the platform; CreateSspiAuthentication picks a
        /// mechanism only from these.
        /// </summary>
        private AuthenticationMethods gssapiProviders;
        /// <summary>
        /// Set only when the store marks the user External; AuthenticateNone then logs that user in with
        /// method none.
        /// </summary>
        private ServerUser externalUser;
        private readonly bool disableSessionAuthentication;
        /// <summary>
        /// Becomes true after the first partial success and is passed to every later store call.
        /// </summary>
        private bool partiallyAuthenticated;
        /// <summary>
        /// First non-None user the store returned; any later result naming a different user is
        /// turned into a failure.
        /// </summary>
        private ServerUser sessionUser;
        private string machineFqdn;
        /// <summary>
        /// Key and store result from a successful key query, kept until the matching signed request
        /// or until any other request clears them.
        /// </summary>
        private byte[] pendingPublicKey;
        private Server.AuthenticationResponse pendingKeyResult;
        private const string MethodNone = "none";
        private const string MethodPassword = "password";
        private const string MethodKeyboardInteractive = "keyboard-interactive";
        private const string MethodPublicKey = "publickey";
        private const string MethodGssapiWithMic = "gssapi-with-mic";

        public SshAuthenticationModule(FileServer server, ServerModuleHost moduleHost, ServerSession session, EndPoint remoteEndPoint, string serviceName, string userName) {
            this.server = server;
            this.moduleHost = moduleHost;
            this.session = session;
            this.remoteEndPoint = remoteEndPoint;
            this.serviceName = serviceName;
            this.userName = userName;
            // Both values are copied into fields here, so they stay fixed for this session.
            FileServerSettings settings = this.server.Settings;
            disableSessionAuthentication = settings.AllowAuthenticationWithAnyKey;
            machineFqdn = settings.GssapiHostName;
        }
        /// <summary>
        /// Builds the method list once per instance. Example: the store allows Password, but the
        /// SSH settings enable only KeyboardInteractive, so the list holds only
        /// keyboard-interactive.
        /// </summary>
        public async Task InitializeAsync() {
            if (initialized) {
                return;
            }
            // Every IAuthenticationModule member checks this flag first and refuses when it is false.
            authenticationAllowed = serviceName == "ssh-connection";
            if (!authenticationAllowed) {
                return;
            }
            Server.PreAuthenticationResponse info = await server.OnPreAuthenticationAsync(session, userName).ConfigureAwait(false);
            // A faulted handler task gives null: treated as no methods.
            AuthenticationMethods methods = info?.AllowedMethods ?? AuthenticationMethods.None;
            ServerUser user = info?.User;
            SshAuthenticationMethod sshMethods = info?.MethodFilter ?? SshAuthenticationMethod.None;
            // A method is offered only if the store allows it for this user and the server's SSH
            // settings allow it.
            sshMethods &= server.Settings.SshParameters.AuthenticationMethods;
            // External wins over all other flags: only none is offered, and the user is stored for
            // AuthenticateNone.
            if ((methods & AuthenticationMethods.External) == AuthenticationMethods.External) {
                availableMethods = new string[]{
                    MethodNone
                };
                externalUser = user;
                initialized = true;
                return;
            }
            List<string> list = new List<string>();
            // The store's single Password flag covers both password and keyboard-interactive; each
            // is added only if the SSH settings enable it.
            if ((methods & AuthenticationMethods.Password) == AuthenticationMethods.Password) {
                if ((sshMethods & SshAuthenticationMethod.Password) != 0) {
                    list.Add(MethodPassword);
                }
                if ((sshMethods & SshAuthenticationMethod.KeyboardInteractive) != 0) {
                    list.Add(MethodKeyboardInteractive);
                }
            }
            if ((methods & AuthenticationMethods.PublicKey) == AuthenticationMethods.PublicKey && (sshMethods & SshAuthenticationMethod.PublicKey) != 0) {
                list.Add(MethodPublicKey);
            }
            AuthenticationMethods gssapi = AuthenticationMethods.None;
            if ((sshMethods & SshAuthenticationMethod.GssapiWithMic) != 0) {
                OperatingSystem platform = Environment.OSVersion;
                // GSSAPI is offered only on the Windows NT family at major version 5 or later, and
                // only if the store allows Kerberos or NTLM; e.g. NTLM alone gives gssapi = NTLM
                // and the method is listed.
                if (platform.Platform == PlatformID.Win32NT && platform.Version.Major >= 5) {
                    gssapi = methods & (AuthenticationMethods.Kerberos | AuthenticationMethods.NTLM);
                    if (gssapi != AuthenticationMethods.None) {
                        list.Add(MethodGssapiWithMic);
                    }
                }
            }
            availableMethods = list;
            gssapiProviders = gssapi;
            initialized = true;
        }
        bool IAuthenticationModule.IsAuthenticationAllowed() {
            return authenticationAllowed;
        }
        /// <summary>
        /// Returns the live list, so later removals show up in it.
        /// </summary>
        IEnumerable<string> IAuthenticationModule.GetAvailableMethods() {
            if (!authenticationAllowed) {
                return new List<string>();
            }
            return availableMethods;
        }
        /// <summary>
        /// Any request that is not a key query drops a pending key; only an External user succeeds
        /// here, all others get null.
        /// </summary>
        IAuthenticatedUser IAuthenticationModule.AuthenticateNone() {
            if (!authenticationAllowed) {
                return null;
            }
            ClearPendingKey();
            ServerUser user = externalUser;
            if (user != null) {
                return new AuthenticatedUser(moduleHost, session, user);
            }
            return null;
        }
        /// <summary>
        /// Always null once allowed, after clearing the pending key.
        /// </summary>
        IKeyboardInteractiveHandler IAuthenticationModule.GetKeyboardInteractiveHandler() {
            if (!authenticationAllowed) {
                return null;
            }
            ClearPendingKey();
            return null;
        }
        /// <summary>
        /// Only the success flag of the store's answer is used; its string part is ignored.
        /// </summary>
        async Task<bool> IAuthenticationModule.ChangePasswordAsync(string oldPassword, string newPassword) {
            if (!authenticationAllowed) {
                return false;
            }
            ClearPendingKey();
            Tuple<bool, string> result = await server.OnChangePasswordAsync(session, userName, oldPassword, newPassword).ConfigureAwait(false);
            return result != null && result.Item1;
        }
        private void LogMessage(LogLevel level, string message, params object[] args) {
            server.Log(level, server.GetType(), session.Id, message, args);
        }
        /// <summary>
        /// Clears the pending key, then asks the store. A null answer becomes a result with no
        /// user, which every caller treats as failure. Example: step one returns user A, step two
        /// user B, so step two is logged and fails.
        /// </summary>
        private async Task<Server.AuthenticationResponse> AuthenticateAsync(Server.AuthenticationCredentials request) {
            ClearPendingKey();
            Server.AuthenticationResponse result = await server.OnAuthenticationAsync(session, userName, request, partiallyAuthenticated).ConfigureAwait(false);
            if (result == null) {
                return new Server.AuthenticationResponse(null, false, null);
            }
            // A None user passes through unchanged and does not pin sessionUser.
            if (result.User != ServerUser.None) {
                if (sessionUser != null) {
                    if (result.User != sessionUser) {
                        LogMessage(LogLevel.Debug, "Authentication for '{0}' failed due to user mismatch.", userName);
                        return new Server.AuthenticationResponse(null, false, null);
                    }
                } else {
                    sessionUser = result.User;
                }
            }
            return result;
        }
        async Task<AuthenticationHandler> IAuthenticationModule.AuthenticatePasswordAsync(string password) {
            if (!authenticationAllowed) {
                return null;
            }
            LogMessage(LogLevel.Info, "Authenticating '{0}' using a password.", userName);
            Server.AuthenticationCredentials request = new Server.AuthenticationCredentials(password);
            Server.AuthenticationResponse result = await AuthenticateAsync(request).ConfigureAwait(false);
            if (result.User != ServerUser.None) {
                if (result.IsAuthenticated) {
                    LogMessage(LogLevel.Info, "Authentication for '{0}' succeeded.", userName);
                    return new AuthenticationHandler(new AuthenticatedUser(moduleHost, session, result.User));
                }
                // Partial success drops both password-style methods, since both come from the
                // store's Password flag; if nothing remains, control falls through to failure.
                if (result.ChangePassword) {
                    availableMethods.Remove(MethodPassword);
                    availableMethods.Remove(MethodKeyboardInteractive);
                    if (availableMethods.Count > 0) {
                        LogMessage(LogLevel.Info, "Authentication for '{0}' succeeded partially.", userName);
                        partiallyAuthenticated = true;
                        return new AuthenticationHandler(availableMethods, result.User);
                    }
                }
            }
            LogMessage(LogLevel.Info, "Authentication for '{0}' failed.", userName);
            return null;
        }
        /// <summary>
        /// Key query without a signature: true means the key would be accepted once a signature is
        /// sent to AuthenticatePublicKeyAsync.
        /// </summary>
        async Task<bool> IAuthenticationModule.QueryPublicKeyAsync(SshPublicKey key, string keyAlgorithm) {
            if (!authenticationAllowed) {
                return false;
            }
            // Repeating the query for the key already pending answers true without asking the
            // store again.
            if (pendingPublicKey != null && ByteArrayHelper.AreEqual(pendingPublicKey, key.GetPublicKey())) {
                return true;
            }
            // With disableSessionAuthentication set, the query answers true without the store; AuthenticatePublicKeyAsync then finds no
            // pending key and runs the full signed check.
            if (disableSessionAuthentication) {
                return true;
            }
            LogMessage(LogLevel.Info, "Authenticating '{0}' with '{1}' key (SHA256:{2})", userName, keyAlgorithm, key.Fingerprint);
            Server.AuthenticationCredentials request = new Server.AuthenticationCredentials(key, keyAlgorithm);
            Server.AuthenticationResponse result = await AuthenticateAsync(request).ConfigureAwait(false);
            bool furtherRequired = result.ChangePassword;
            // Full or partial acceptance both keep the key and result so AuthenticatePublicKeyAsync can reuse them
            // after verifying the signature.
            if (result.IsAuthenticated | furtherRequired) {
                if (furtherRequired) {
                    LogMessage(LogLevel.Info, "Authentication for '{0}' will succeed partially when signature has been verified.", userName);
                } else {
                    LogMessage(LogLevel.Info, "Authentication for '{0}' will succeed when signature has been verified.", userName);
                }
                pendingPublicKey = key.GetPublicKey();
                pendingKeyResult = result;
                return true;
            }
            LogMessage(LogLevel.Info, "Authentication for '{0}' failed.", userName);
            return false;
        }
        /// <summary>
        /// Walks the client's mechanisms in the client's order and returns the first one whose
        /// provider is allowed; null input or no match gives null with no mechanism selected.
        /// </summary>
        Rebex.Security.Authentication.SspiAuthentication IAuthenticationModule.CreateSspiAuthentication(IEnumerable<ObjectIdentifier> preferredMechanisms, out ObjectIdentifier selectedMechanism) {
            selectedMechanism = null;
            if (preferredMechanisms == null) {
                return null;
            }
            Rebex.Security.Authentication.SspiRequirements requirements = Rebex.Security.Authentication.SspiRequirements.Confidentiality | Rebex.Security.Authentication.SspiRequirements.Integrity;
            // The configured FQDN is used when set, else the local machine name.
            string machineName = machineFqdn ?? Environment.MachineName;
            foreach (ObjectIdentifier mechanism in preferredMechanisms) {
                // This OID is paired with the Kerberos flag and gets the target host/ plus machine
                // name; the next is paired with NTLM and uses the bare machine name; other OIDs
                // are skipped.
                if (mechanism.Value == "1.2.840.113554.1.2.2" && (gssapiProviders & AuthenticationMethods.Kerberos) != 0) {
                    selectedMechanism = mechanism;
                    return new Rebex.Security.Authentication.SspiAuthentication("Kerberos", Rebex.Security.Authentication.SspiCredentialUsage.Inbound, Rebex.Security.Authentication.SspiDataRepresentation.Native, "host/" + machineName, requirements, null, null, null);
                }
                if (mechanism.Value == "1.3.6.1.4.1.311.2.2.10" && (gssapiProviders & AuthenticationMethods.NTLM) != 0) {
                    selectedMechanism = mechanism;
                    return new Rebex.Security.Authentication.SspiAuthentication("NTLM", Rebex.Security.Authentication.SspiCredentialUsage.Inbound, Rebex.Security.Authentication.SspiDataRepresentation.Native, machineName, requirements, null, null, null);
                }
            }
            return null;
        }
        /// <summary>
        /// Runs after the SSPI exchange; a partial success removes only gssapi-with-mic from the
        /// offered methods.
        /// </summary>
        async Task<AuthenticationHandler> IAuthenticationModule.AuthenticateSspiAsync(IntPtr context) {
            if (!authenticationAllowed) {
                return null;
            }
            LogMessage(LogLevel.Info, "Authenticating '{0}' using SSPI.", userName);
            Server.AuthenticationCredentials request = new Server.AuthenticationCredentials(context);
            Server.AuthenticationResponse result = await AuthenticateAsync(request).ConfigureAwait(false);
            if (result.User != ServerUser.None) {
                if (result.IsAuthenticated) {
                    LogMessage(LogLevel.Info, "Authentication for '{0}' succeeded.", userName);
                    return new AuthenticationHandler(new AuthenticatedUser(moduleHost, session, result.User));
                }
                if (result.ChangePassword) {
                    availableMethods.Remove(MethodGssapiWithMic);
                    if (availableMethods.Count > 0) {
                        LogMessage(LogLevel.Info, "Authentication for '{0}' succeeded partially.", userName);
                        partiallyAuthenticated = true;
                        return new AuthenticationHandler(availableMethods, result.User);
                    }
                }
            }
            LogMessage(LogLevel.Info, "Authentication for '{0}' failed.", userName);
            return null;
        }
        /// <summary>
        /// Signed public key request: the signature is checked before anything else, and a bad one
        /// also drops the pending key.
        /// </summary>
        async Task<AuthenticationHandler> IAuthenticationModule.AuthenticatePublicKeyAsync(SshPublicKey key, byte[] signature, byte[] data, string keyAlgorithm) {
            if (!authenticationAllowed) {
                return null;
            }
            if (!key.VerifySignature(signature, data, keyAlgorithm)) {
                ClearPendingKey();
                LogMessage(LogLevel.Info, "Authentication for '{0}' failed due to invalid signature.", userName);
                return null;
            }
            Server.AuthenticationResponse result = null;
            // A pending result for the same key is used once and then cleared, so no second store
            // call is needed.
            if (pendingPublicKey != null && ByteArrayHelper.AreEqual(pendingPublicKey, key.GetPublicKey())) {
                result = pendingKeyResult;
                ClearPendingKey();
            }
            // With no usable pending result, the store is asked with the signature included.
            if (result == null || result.User == ServerUser.None) {
                LogMessage(LogLevel.Info, "Authenticating '{0}' with '{1}' key (SHA256:{2})", userName, keyAlgorithm, key.Fingerprint);
                Server.AuthenticationCredentials request = new Server.AuthenticationCredentials(key, data, signature, keyAlgorithm);
                result = await AuthenticateAsync(request).ConfigureAwait(false);
            }
            if (result.User != ServerUser.None) {
                if (result.IsAuthenticated) {
                    LogMessage(LogLevel.Info, "Authentication for '{0}' succeeded.", userName);
                    return new AuthenticationHandler(new AuthenticatedUser(moduleHost, session, result.User));
                }
                if (result.ChangePassword) {
                    // Partial success removes only publickey; if no method remains the login
                    // fails.
                    availableMethods.Remove(MethodPublicKey);
                    if (availableMethods.Count > 0) {
                        LogMessage(LogLevel.Info, "Authentication for '{0}' succeeded partially.", userName);
                        partiallyAuthenticated = true;
                        return new AuthenticationHandler(availableMethods, result.User);
                    }
                }
            }
            LogMessage(LogLevel.Info, "Authentication for '{0}' failed.", userName);
            return null;
        }
        /// <summary>
        /// Every path except a successful key query ends with the pending key cleared.
        /// </summary>
        private void ClearPendingKey() {
            pendingPublicKey = null;
            pendingKeyResult = null;
        }
        /// <summary>
        /// Forwards each IAuthenticatedUser call to the module host with the session, and with the logged-in
        /// user where the host call takes one; GetUser hands back that user.
        /// </summary>
        internal class AuthenticatedUser : IAuthenticatedUser {
            private readonly ServerModuleHost moduleHost;
            private readonly ServerSession session;
            private readonly ServerUser user;
            public AuthenticatedUser(ServerModuleHost moduleHost, ServerSession session, ServerUser user) {
                this.moduleHost = moduleHost;
                this.session = session;
                this.user = user;
            }
            IAsyncSubSystem IAuthenticatedUser.OpenSubsystemChannel(string name, string argument, out string error) {
                return moduleHost.OpenSubsystemChannel(user, session, name, out error);
            }
            bool IAuthenticatedUser.CanStartListening(string host, int port) {
                return moduleHost.CanStartListening(user, session, host, port);
            }
            bool IAuthenticatedUser.TryAcceptIncomingTunnel(Socket socket, out int port) {
                return moduleHost.TryAcceptIncomingTunnel(user, session, socket, out port);
            }
            void IAuthenticatedUser.OnIncomingTunnelRejected(EndPoint endPoint, int port) {
                moduleHost.OnIncomingTunnelRejected(session, endPoint, port);
            }
            TunnelChannel IAuthenticatedUser.CreateIncomingTunnelChannel(Socket socket, int port) {
                return moduleHost.CreateIncomingTunnelChannel(session, socket, port);
            }
            /// <summary>
            /// Public rather than an explicit IAuthenticatedUser member, so callers can reach it on the class
            /// type.
            /// </summary>
            public Task<ErrorOrValue<Rebex.Net.Protocols.Ssh.Packets.SSH_OPEN_RESULT, IAsyncSubSystem>> OpenOutgoingTunnelAsync(string host, int port) {
                return moduleHost.OpenOutgoingTunnelAsync(user, session, host, port);
            }
            object IAuthenticatedUser.GetUser() {
                return user;
            }
        }
    }
}
