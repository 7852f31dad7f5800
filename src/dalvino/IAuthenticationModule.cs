/*
 * Declares the authentication contract that callers use in steps: first check whether
 * authentication is allowed, then list the offered methods. Each SSH authentication method is then
 * sent to its own member.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Rebex.Net;
using Rebex.Security.Cryptography;

namespace dalvino
{
	/// <summary>
	/// Decides SSH user authentication for one session and one user name (SshAuthenticationModule).
	/// InitializeAsync runs before any other member.
	/// </summary>
	internal interface IAuthenticationModule
	{
		Task InitializeAsync();

		bool IsAuthenticationAllowed();

		IEnumerable<string> GetAvailableMethods();

		IAuthenticatedUser AuthenticateNone();

		IKeyboardInteractiveHandler GetKeyboardInteractiveHandler();

		Task<bool> ChangePasswordAsync(string oldPassword, string newPassword);

		Task<AuthenticationHandler> AuthenticatePasswordAsync(string password);

		/// <summary>
		/// Takes the key and algorithm without a signature, unlike AuthenticatePublicKeyAsync,
		/// which also receives the signature and signed data.
		/// </summary>
		Task<bool> QueryPublicKeyAsync(SshPublicKey key, string keyAlgorithm);

		/// <summary>
		/// Returns the SSPI object, and through the out parameter gives the mechanism picked from
		/// the caller's preferred list.
		/// </summary>
		Rebex.Security.Authentication.SspiAuthentication CreateSspiAuthentication(IEnumerable<ObjectIdentifier> preferredMechanisms, out ObjectIdentifier selectedMechanism);

		Task<AuthenticationHandler> AuthenticateSspiAsync(IntPtr context);

		Task<AuthenticationHandler> AuthenticatePublicKeyAsync(SshPublicKey key, byte[] signature, byte[] data, string keyAlgorithm);
	}
}
