/*
 * Gives callers one object for two ways of signing in: a single IAuthenticatedUser provider, or multi-factor
 * sign-in with a list of methods used besides public key plus a session object. The constructor
 * used fixes the mode. The provider constructor leaves IsMultiFactor false and AdditionalMethods
 * null, and the multi-factor constructor leaves Provider null. TryGetKeyboardInteractiveHandler
 * uses that null Provider to choose where the keyboard-interactive handler comes from: the
 * provider's GetUser() result, or otherwise the stored session.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Rebex.Net.Servers;

namespace dalvino
{
    /// <summary>
    /// Authentication handler, a wrapper to provide common interface for standard and MFA-based authentication.
    /// </summary>
    class AuthenticationHandler
    {
        // Authentication provider (if existing).
        //
        private IAuthenticatedUser provider;

        // True if Multi-Factor authentication is active.
        //
        private bool isMultiFactor;

        // Additional authentication methods (if existing).
        //
        private IEnumerable<string> additionalMethods;

        // Session
        //
        private object session;

        #region Properties

        /// <summary>
        /// Gets the authentication provider.
        /// </summary>
        public IAuthenticatedUser Provider {
            get { return this.provider; }
            private set { this.provider = value; }
        }

        /// <summary>
        /// Gets a value indicating whether multi factor authentication is active.
        /// </summary>
        public bool IsMultiFactor {
            get { return this.isMultiFactor; }
            private set { this.isMultiFactor = value; }
        }

        /// <summary>
        /// Gets a value indicating collection of additional authentication methods.
        /// </summary>
        public IEnumerable<string> AdditionalMethods {
            get { return this.additionalMethods; }
            private set { this.additionalMethods = value; }
        }

        #endregion

        #region Constructor

        /// <summary>
        /// Initializes a new instance of the <see cref="AuthenticationHandler"/> class by providing authentication provider.
        /// </summary>
        /// <param name="provider">The interactive authentication provider.</param>
        public AuthenticationHandler(IAuthenticatedUser provider) {
            // Rejecting null means that in this mode Provider is never null, so
            // TryGetKeyboardInteractiveHandler never falls back to the session here.
            if (provider == null)
                throw new ArgumentNullException("provider");

            this.Provider = provider;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="AuthenticationHandler"/> class by providing Multi-Factor
        /// authentication providers which can be used in addition to Public key authentication.
        /// </summary>
        /// <param name="additionalAuthenticationMethods">Additional authentication methods (besides publickey).</param>
        /// <param name="session">The session.</param>
        public AuthenticationHandler(IList<string> additionalAuthenticationMethods, object session) {
            if (additionalAuthenticationMethods == null)
                throw new ArgumentNullException("additionalAuthenticationMethods");
            // An empty list is rejected, so in multi-factor mode AdditionalMethods always has at
            // least one entry.
            if (additionalAuthenticationMethods.Count == 0)
                throw new ArgumentException("No additional authentication method specified.");

            this.AdditionalMethods = additionalAuthenticationMethods;
            this.IsMultiFactor = true;
            // The session is not checked for null. If it is null, or is not a ICallbackFactory,
            // TryGetKeyboardInteractiveHandler returns false in this mode.
            this.session = session;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Returns keyboard interactive authentication delegate.
        /// If an authentication provider is present, its object is used, otherwise the session.
        /// </summary>
        /// <param name="handler">The keyboard interactive authentication delegate.</param>
        /// <param name="tags">The object tags.</param>
        /// <returns>True if the keyboard interactive authentication delegate is available.</returns>
        internal bool TryGetKeyboardInteractiveHandler(out Func<string, Task<bool?>> handler, out IDictionary<string, Object> tags) {
            var provider = this.Provider;
            // The as cast gives null when the source is not a ICallbackFactory, so an object without
            // keyboard-interactive support leads to a false result rather than an exception.
            var mfaAuth = (provider == null ? this.session : provider.GetUser()) as ICallbackFactory;
            // The out parameter must be assigned on every path, including the one where no ICallbackFactory
            // is found and GetMfaCallbackFunc is never called.
            tags = null;
            handler = mfaAuth == null ? null : mfaAuth.GetMfaCallbackFunc(out tags);
            // True only when a handler was actually obtained; a null from GetMfaCallbackFunc also gives false.
            return handler != null;
        }

        #endregion
    }
}
