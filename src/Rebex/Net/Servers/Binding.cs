/*
 * Pairs a listening endpoint with the server module that serves connections arriving on it.
 */
using System.Net;
using Rebex.Net.Servers.Core;

namespace Rebex.Net.Servers
{
	/// <summary>
    /// Represents binding settings (an address with corresonding <see cref="ServerModule"/>).
    /// </summary>
	public class Binding
	{
		public EndPoint EndPoint { get; private set; }
		public ServerModule Module { get; private set; }

		internal Binding(EndPoint endPoint, ServerModule module)
		{
			this.EndPoint = endPoint;
			this.Module = module;
		}

		/// <summary>
		/// Null when EndPoint is not an IPEndPoint.
		/// </summary>
		internal IPAddress Address
		{
			get
			{
				var endpoint = this.EndPoint as IPEndPoint;
				return (endpoint != null) ? endpoint.Address : null;
			}
		}

		/// <summary>
		/// Zero when EndPoint is not an IPEndPoint.
		/// </summary>
		internal int Port
		{
			get
			{
				var endpoint = this.EndPoint as IPEndPoint;
				return (endpoint != null) ? endpoint.Port : 0;
			}
		}
	}
}
