/*
 * Carries a SITE command's session, verb and arguments into the FtpSiteCommandHandler callback,
 * and holds the response code and description that the handler sets. The constructor stores its
 * inputs without any checks.
 */
using System;
using Rebex.Net.Servers.Core;

namespace Rebex.Net.Servers
{
	/// <summary>
	/// Represents arguments of the <b>FtpSiteCommandHandler</b> callback.
	/// </summary>
	public class FtpSiteCommandHandlerArgs
	{
		/// <summary>
		/// Initialize new instance of this class.
		/// </summary>
		/// <param name="session">Server session for this event.</param>
		/// <param name="command">FTP site command verb.</param>
		/// <param name="arguments">FTP site command arguments.</param>
		internal FtpSiteCommandHandlerArgs(ServerSession session, string command, string arguments)
		{
			Session = session;
			Command = command;
			Arguments = arguments;
		}

		/// <summary>
		/// Gets the current session.
		/// </summary>
		public ServerSession Session { get; private set; }

		/// <summary>
		/// Gets the command verb.
		/// </summary>
		public string Command { get; private set; }

		/// <summary>
		/// Gets the command arguments.
		/// </summary>
		public string Arguments { get; private set; }

		/// <summary>
		/// Gets or sets the response status code.
		/// </summary>
		/// <remarks>
		/// <para>The value must be 0 or between 200 and 599.</para>
		/// </remarks>
		public int ResponseCode
		{
			get { return responseCode; }
			set
			{
				// Zero skips the range test and is stored as is; it is also the initial value.
				// Otherwise 200 and 599 are the inclusive limits, so 199 or 600 throw and the
				// previous code is kept.
				if (value != 0)
				{
					if (value < 200 || value > 599)
						throw new ArgumentOutOfRangeException("value", value, "Argument is out of range of valid values.");
				}

				responseCode = value;
			}
		}

		/// <summary>
		/// Gets or sets the response description of the response to a SITE command.
		/// </summary>
		public string ResponseDescription { get; set; }

		int responseCode;
	}
}
