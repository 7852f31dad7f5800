using System;

namespace Rebex.Net
{
	/// <summary>
	/// TLS options.
	/// </summary>
	[Flags]
	public enum TlsOptions
	{
		/// <summary>No options.</summary>
		None = 0,

		/// <summary>Renegotiation is only allowed as secure renegotiation (RFC 5746).</summary>
		RequireSecureRenegotiation = 0x1,

		/// <summary>The client may start a renegotiation.</summary>
		AllowClientRenegotiation = 0x2,
	}
}
