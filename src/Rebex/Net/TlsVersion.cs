using System;

namespace Rebex.Net
{
	/// <summary>
	/// TLS protocol versions.
	/// </summary>
	[Flags]
	public enum TlsVersion
	{
		/// <summary>No version.</summary>
		None = 0,

		/// <summary>TLS 1.0.</summary>
		TLS10 = 0x1,

		/// <summary>TLS 1.1.</summary>
		TLS11 = 0x2,

		/// <summary>TLS 1.2.</summary>
		TLS12 = 0x4,

		/// <summary>TLS 1.3.</summary>
		TLS13 = 0x8,

		/// <summary>Any version the system allows.</summary>
		Any = TLS10 | TLS11 | TLS12 | TLS13,
	}
}
