using System;
using dalvino;

namespace Rebex.Net
{
	/// <summary>
	/// An SSH protocol failure. The session ends with a DISCONNECT carrying the reason.
	/// </summary>
	public class SshException : Exception
	{
		/// <summary>
		/// True when the failure is expected and is not reported as a session error.
		/// </summary>
		internal bool IsQuiet { get; }

		internal SshDisconnectReason Reason { get; }

		internal SshException(bool quiet, SshDisconnectReason reason, string message)
			: base(message)
		{
			IsQuiet = quiet;
			Reason = reason;
		}
	}
}
