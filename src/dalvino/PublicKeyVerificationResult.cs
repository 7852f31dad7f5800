/*
 * Immutable record of a public-key check: whether the key was accepted and, optionally, the user
 * name and privilege that go with it.
 */
namespace dalvino
{
    /// <summary>
    /// Holds the result of publickey verification.
    /// </summary>
    class PublicKeyVerificationResult
    {
        /// <summary>
        /// Gets a value indicating whether the specified public key is OK.
        /// </summary>
        public bool IsAccepted { get; private set; }

        /// <summary>
        /// Gets the username to use.
        /// </summary>
        public string UserName { get; private set; }

        /// <summary>
        /// Gets the privilege.
        /// </summary>
        public int Privilege { get; private set; }

        /// <summary>
        /// Constructor without username and privilege.
        /// </summary>
        public PublicKeyVerificationResult(bool isAccepted) {
            // With this constructor alone, UserName stays null and Privilege stays 0.
            this.IsAccepted = isAccepted;
        }

        /// <summary>
        /// Constructor with username and privilege.
        /// </summary>
        public PublicKeyVerificationResult(bool isAccepted, string userName, int privilege)
            : this(isAccepted) {
            // The chained constructor runs first, so IsAccepted is set before the user name and
            // privilege are stored.
            this.UserName = userName;
            this.Privilege = privilege;
        }
    }
}
