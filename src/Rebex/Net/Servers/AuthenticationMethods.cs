using System;

namespace Rebex.Net.Servers
{
	/// <summary>
	/// Authentication methods a server can allow; a combination of flags.
	/// </summary>
	[Flags]
	public enum AuthenticationMethods
	{
		/// <summary>
		/// No method.
		/// </summary>
		None = 0,
		/// <summary>
		/// Password (SSH password and keyboard-interactive, FTP USER/PASS).
		/// </summary>
		Password = 1,
		/// <summary>
		/// SSH public key.
		/// </summary>
		PublicKey = 2,
		/// <summary>
		/// Kerberos through GSSAPI.
		/// </summary>
		Kerberos = 4,
		/// <summary>
		/// NTLM through GSSAPI.
		/// </summary>
		NTLM = 8,
		/// <summary>
		/// The user was accepted without authentication.
		/// </summary>
		External = 16,
		/// <summary>
		/// Keyboard-interactive.
		/// </summary>
		InteractiveKeyboard = 32,
		/// <summary>
		/// GSSAPI with MIC.
		/// </summary>
		GssapiWithMic = 64,
	}
}
