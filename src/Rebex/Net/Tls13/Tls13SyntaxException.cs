using System;
using dalvino;

namespace Rebex.Net.Tls13
{
	/// <summary>
	/// A TLS 1.3 message that cannot be parsed.
	/// </summary>
	internal class Tls13SyntaxException : Exception
	{
		public Tls13SyntaxException(string message, Exception innerException)
			: base(message, innerException)
		{
		}
	}
}
