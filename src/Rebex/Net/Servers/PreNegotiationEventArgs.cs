/*
 * Lets the host accept or refuse a session before its protocol negotiation begins, and again on
 * rekeying when IsRenegotiation is true. The session's endpoints and client identifier are copied
 * at construction, and Context is seeded from the session. Accept starts true. Reason applies only
 * when Accept is false. Task may carry asynchronous work the server should wait for.
 */
using System;
using System.Net;

namespace Rebex.Net.Servers
{
	/// <summary>
	/// Provides data for the Connected server event.
	/// </summary>
	public class PreNegotiationEventArgs : EventArgs
	{
		readonly ServerSession m_session;
		readonly System.Net.EndPoint m_localEndPoint;
		readonly System.Net.EndPoint m_remoteEndPoint;
		readonly string m_clientName;
		bool m_accept;
		object m_context;
		string m_customMessage;
		int m_reason;
		/// <summary>
		/// Null unless the handler assigns a task.
		/// </summary>
		System.Threading.Tasks.Task m_customTask;

		/// <summary>
		/// Gets the session within which the event occured. 
		/// </summary>
		public ServerSession Session { get { return m_session; } }

		/// <summary>
		/// Gets the local (server) endpoint for the connection.
		/// </summary>
		public EndPoint ServerEndPoint { get { return m_localEndPoint; } }
		/// <summary>
		/// Gets the local (server) endpoint IP address for the connection.
		/// </summary>
		public IPAddress ServerAddress { get { return dalvino.EndPointHelper.GetAddress(m_localEndPoint); } }
		/// <summary>
		/// Gets the remote (client) endpoint for the connection.
		/// </summary>
		public EndPoint ClientEndPoint { get { return m_remoteEndPoint; } }
		/// <summary>
		/// Gets the remote (client) endpoint IP address for the connection.
		/// </summary>
		public IPAddress ClientAddress { get { return dalvino.EndPointHelper.GetAddress(m_remoteEndPoint); } }
		/// <summary>
		/// Gets the remote (client) software identifier.
		/// </summary>
		public string ClientSoftwareIdentifier { get { return m_clientName; } }

		/// <summary>
		/// If set to true, the session is a rekeying iteration.
		/// </summary>
		public bool IsRenegotiation { get; private set; }

		/// <summary>
		/// Gets and sets a context object to be used to associate the event with a specific custom context.
		/// </summary>
		public object Context
		{
			get { return m_context; }
			set { m_context = value; }
		}

		/// <summary>
		/// Gets or sets whether to accept the session negotiation.
		/// </summary>
		public bool Accept
		{
			get { return m_accept; }
			set { m_accept = value; }
		}

		/// <summary>
		/// Gets or sets a custom message to be sent as a reason for accepting or rejecting the connection.
		/// </summary>
		public string CustomMessage
		{
			get { return m_customMessage; }
			set { m_customMessage = value; }
		}

		/// <summary>
		/// Gets or sets what message to send to the client informing them regarding the cause of connection closure. Only valid when Accept is false.
		/// </summary>
		public int Reason
		{
			get { return m_reason; }
			set { m_reason = value; }
		}

		/// <summary>
		/// Gets or sets a Task object to be used to wait for asynchronous processing. Can be null.
		/// </summary>
		public System.Threading.Tasks.Task Task
		{
			get { return m_customTask; }
			set { m_customTask = value; }
		}

		internal PreNegotiationEventArgs(ServerSession session, bool negotiation)
		{
			m_session = session;
			m_localEndPoint = session.ServerEndPoint;
			m_remoteEndPoint = session.ClientEndPoint;
			// The constructor flag is stored as IsRenegotiation, where true means a rekeying pass.
			IsRenegotiation = negotiation;
			m_clientName = session.ClientSoftwareIdentifier;
			// Seeded from the session, so a context set by an earlier handler carries over.
			Context = session.Context;
			// Defaults to true, so negotiation goes ahead unless a handler sets it to false.
			Accept = true;
		}
	}
}
