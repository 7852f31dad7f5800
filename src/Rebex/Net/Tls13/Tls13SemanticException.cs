using System;
using dalvino;

namespace Rebex.Net.Tls13
{
	/// <summary>
	/// A TLS 1.3 message whose content breaks the protocol rules.
	/// </summary>
	internal class Tls13SemanticException : Exception
	{
		public Tls13SemanticException(string message)
			: base(message)
		{
		}
	}
}
