/*
 * Carries the session and the IPv4 end point handed to the FtpGetServerEndPoint callback; the
 * callback can replace EndPoint to change what a client is told for passive transfers.
 */
namespace Rebex.Net.Servers
{
	using System;
	using System.Net;
	using Rebex.Net.Servers.Core;

	/// <summary>
	/// Represents arguments of the <b>FtpGetServerEndPoint</b> callback.
	/// </summary>
	public class FtpGetServerEndPointArgs
	{
		/// <summary>
		/// Initialize new instance of this class.
		/// </summary>
		/// <param name="session">FTP session for this event.</param>
		/// <param name="endPoint">Local end point used to create server's passive mode endpoint.</param>
		internal FtpGetServerEndPointArgs(ServerSession session, IPEndPoint endPoint)
		{
			this.Session = session;
			// The assignment goes through the property, so an IPv6 end point passed to the
			// constructor throws ArgumentException just as a later set would; null passes.
			this.EndPoint = endPoint;
		}

		/// <summary>
		/// Gets the current session.
		/// </summary>
		public ServerSession Session { get; private set; }

		/// <summary>
		/// Gets or sets the end point.
		/// </summary>
		public IPEndPoint EndPoint
		{
			get { return endPoint; }
			set
			{
				if (value != null && value.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork)
					throw new ArgumentException("IPv4 address is required.", "value");

				endPoint = value;
			}
		}

		private IPEndPoint endPoint;
	}
}
