using System;

namespace Rebex.Net
{
	/// <summary>
	/// SSH user authentication methods; a combination of flags.
	/// </summary>
	[Flags]
	public enum SshAuthenticationMethod
	{
		/// <summary>
		/// No method.
		/// </summary>
		None = 0,
		/// <summary>
		/// The "password" method.
		/// </summary>
		Password = 1,
		/// <summary>
		/// The "keyboard-interactive" method.
		/// </summary>
		KeyboardInteractive = 2,
		/// <summary>
		/// The "publickey" method.
		/// </summary>
		PublicKey = 4,
		/// <summary>
		/// The "gssapi-with-mic" method; not part of Any.
		/// </summary>
		GssapiWithMic = 8,
		/// <summary>
		/// Password, keyboard-interactive and public key.
		/// </summary>
		Any = Password | KeyboardInteractive | PublicKey,
	}
}
