/*
 * Holds server user accounts: a name, an optional group and a password stored only as a random
 * salt plus an HMAC-SHA256 of its UTF-8 bytes. SetPassword creates a new salt and hash, and
 * CheckPassword recomputes the HMAC with the stored salt and compares the result through
 * ByteArrayHelper.FixedTimeEquals. A copy constructor links a copy to its source, which GetOriginal returns.
 * ServerUserCollection builds users from a name and password and stores the given instances
 * themselves.
 */
using dalvino;
using Rebex;
using Rebex.Net;
using Rebex.Net.Servers.Core;
using Rebex.Security.Cryptography;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Rebex.Net.Servers
{
   /// <summary>
   /// Collection of <see cref="ServerUser"/> candidates.
   /// </summary>
   public class ServerUserCollection : UserCollection<ServerUser>
   {
      internal ServerUserCollection(IDictionary<string, ServerUser> users)
        : base(users)
      {
      }

      /// <summary>
      /// Returning the argument unchanged means the collection keeps the caller's own object, so
      /// later SetPassword or SetGroup calls on it affect the stored user.
      /// </summary>
      internal override ServerUser ConvertUser(ServerUser user) => user; // no copying

      /// <summary>
      /// Adds a user to the collection by creating a <see cref="ServerUser"/> with <paramref name="userName"/> and <paramref name="password"/>.
      /// </summary>
      /// <param name="userName">Name of the user.</param>
      /// <param name="password">Password of the user.</param>
      /// <returns>Newly created <see cref="ServerUser"/>.</returns>
      /// <exception cref="ArgumentNullException"><paramref name="userName"/> is null.</exception>
      public ServerUser Add(string userName, string password)
      {
         // The ServerUser constructor throws ArgumentNullException for a null name before anything
         // is added.
         var user = new ServerUser(userName, password);
         Add(user);
         return user;
      }
   }

   /// <summary>
   /// Represents a single user connecting to the server, including information about his membership in a group and a password.
   /// </summary>
   public class ServerUser
   {
      public string Name { get; private set; }
      public string Group { get; private set; }

      internal const string DefaultGroupName = "users";
      /// <summary>
      /// Set only by the copy constructor; GetOriginal uses it to resolve a copy back to its source.
      /// </summary>
      private readonly ServerUser original;

      /// <summary>
      /// Gets a user that is never authenticated.
      /// </summary>
      public static ServerUser None => none;

      /// <summary>
      /// Returns the user this instance was copied from, or this instance if it is not a copy.
      /// </summary>
      internal ServerUser GetOriginal() => this.original ?? this;

      /// <summary>
      /// Used only for None, which has no name and no password hash, so CheckPassword on it always
      /// returns false.
      /// </summary>
      private ServerUser()
      {
      }

      /// <summary>
      /// Initializes a new instance of the <see cref="ServerUser"/> class.
      /// </summary>
      /// <param name="userName">The user name.</param>
      /// <param name="password">The user password.</param>
      public ServerUser(string userName, string password)
      {
         if (userName == null)
         {
            throw new ArgumentNullException(nameof(userName));
         }

         Name = userName;

         // A null password leaves passwordHash null, and the user fails every CheckPassword until
         // SetPassword is called.
         if (password != null)
         {
            SetPassword(password);
         }
      }

      internal ServerUser(ServerUser source)
      {
         original = source;
         Name = source.Name;
         // The salt and hash arrays are shared with the source, not cloned; Group is not taken
         // from the source.
         salt = source.salt;
         passwordHash = source.passwordHash;
      }

      /// <summary>
      /// Sets the user password in a non-revertible form.
      /// </summary>
      /// <param name="password">The user password.</param> 
      public void SetPassword(string password)
      {
         byte[] bytes = Encoding.UTF8.GetBytes(password);

         using (var analysis = new HashingAlgorithm(HashingAlgorithmId.SHA256))
         {
            // A new 64-byte salt is drawn on every call, so setting the same password twice stores
            // different hashes, and the old hash no longer verifies anything.
            salt = CryptoHelper.GetRandomBytes(64);
            analysis.KeyMode = HashingAlgorithmKeyMode.HMAC;
            analysis.SetKey(salt);
            // With HMAC-SHA256 keyed by the salt, the stored hash is 32 bytes long.
            passwordHash = analysis.ComputeHash(bytes);
         }
      }

      /// <summary>
      /// Checks the password.
      /// </summary>
      /// <param name="password">The user password to check.</param>
      /// <returns>Whether password seedm to match the user's password</returns>
      public bool CheckPassword(string password)
      {
         if (password == null)
         {
            return false;
         }

         if (passwordHash == null)
         {
            return false;
         }

         byte[] bytes = Encoding.UTF8.GetBytes(password);

         using (var analysis = new HashingAlgorithm(HashingAlgorithmId.SHA256))
         {
            analysis.KeyMode = HashingAlgorithmKeyMode.HMAC;
            // Verification must use the salt stored by SetPassword, or the recomputed HMAC cannot
            // match passwordHash.
            analysis.SetKey(salt);

            byte[] hash = analysis.ComputeHash(bytes);
            return ByteArrayHelper.FixedTimeEquals(passwordHash, hash);
         }
      }

      /// <summary>
      /// Sets the user group.
      /// </summary>
      /// <param name="group">The user group.</param>
      /// <exception cref="ArgumentException">Invalid group</exception>
      public void SetGroup(string group)
      {
         if (group != null)
         {
            // Names of 1 to 32 characters that do not start with dot or dash are accepted if they
            // pass StringHelper.IsAlphanumericOr with the extra characters dot, dash and underscore. For example,
            // "-ops" and "" are rejected, and null skips all checks and clears the group.
            if (group.Length <= 0 || group.Length > 32 || group[0] == dash || group[0] == dot || !StringHelper.IsAlphanumericOr(group, groupChars))
            {
               throw new ArgumentException("Invalid group.", nameof(group));
            }
         }

         Group = group;
      }

      private static ServerUser none = new ServerUser();

      public override string ToString() => Name;
      private byte[] salt;
      private byte[] passwordHash;
      private const HashingAlgorithmId PasswordHashAlgorithm = HashingAlgorithmId.SHA256;

      // Group name cannot start with '.' or '-'
      private static readonly char dot = '.';
      private static readonly char dash = '-';
      /// <summary>
      /// Extra characters handed to StringHelper.IsAlphanumericOr; dot and dash are allowed after the first character
      /// only.
      /// </summary>
      private static readonly char[] groupChars = { dot, dash, '_' };
   }
}
