using System;
using dalvino;

namespace Rebex.Net.Tls13
{
	/// <summary>
	/// A TLS 1.3 handshake failure that ends with an alert.
	/// </summary>
	internal class Tls13HandshakeException : Exception
	{
		public Tls13HandshakeException(string message, TlsAlert alert)
			: base(message)
		{
			Alert = alert;
		}

		/// <summary>The alert to send.</summary>
		internal TlsAlert Alert { get; private set; }
	}
}
