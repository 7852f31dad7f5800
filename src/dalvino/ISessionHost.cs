using System.Net;
using System.Threading.Tasks;
using Rebex.Net.Servers.Core;

namespace dalvino
{
	/// <summary>
	/// The host of server sessions: pre-negotiation answer, authentication modules and key
	/// exchange answers.
	/// </summary>
	internal interface ISessionHost
	{
		/// <summary>Asks the host whether the session may negotiate (again, on a re-key).</summary>
		Task<NegotiationResponse> GetPreNegotiationResponseAsync(ServerConnection connection, bool renegotiation);

		/// <summary>The authentication module for a service and user.</summary>
		IAuthenticationModule CreateAuthenticationModule(ServerConnection connection, EndPoint endPoint, string service, string user);

		IKeyExchangeProvider GetKeyExchangeProvider();
	}
}
