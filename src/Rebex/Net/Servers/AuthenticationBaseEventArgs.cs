/*
 * Base data for the authentication events. The constructor reads the session's endpoints, client
 * software identifier and Context once and keeps them, so later changes to the session are not
 * seen here. Context starts as the session's value and the handler may replace it. Task starts
 * null and lets the handler hand back asynchronous work to wait for.
 */
using System;
using System.Net;
using Rebex.Net.Servers.Core;

namespace Rebex.Net.Servers
{
	/// <summary>
	/// Provides data for several authentication related events.
	/// </summary>
	public abstract class AuthenticationBaseEventArgs : EventArgs
	{
		private readonly ServerSession m_session;
		private readonly string m_username;
		private readonly System.Net.EndPoint m_localEndPoint;
		private readonly System.Net.EndPoint m_remoteEndPoint;
		private readonly string m_clientName;
		private readonly ServerUserCollection m_users;
		private object m_context;
		/// <summary>
		/// Stays null unless the handler assigns a task.
		/// </summary>
		private System.Threading.Tasks.Task m_task;

		/// <summary>
		/// Gets the session within which the event occured.
		/// </summary>
		public ServerSession Session { get { return m_session; } }

		/// <summary>
		/// Gets the name of the user for which the authentication was attempted.
		/// </summary>
		public string UserName { get { return m_username; } }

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
		/// Gets a list of users that were setup for the server.
		/// </summary>
		public ServerUserCollection Users { get { return m_users; } }

		/// <summary>
		/// Gets and sets a context object to be used to associate the event with a specific custom context.
		/// </summary>
		public object Context
		{
			get { return m_context; }
			set { m_context = value; }
		}

		/// <summary>
		/// Gets or sets an Task object to be used to wait for asynchronous authentication processing. Can be null.
		/// </summary>
		public System.Threading.Tasks.Task Task
		{
			get { return m_task; }
			set { m_task = value; }
		}

		internal AuthenticationBaseEventArgs(string username, ServerSession session, ServerUserCollection users)
		{
			m_username = username;
			m_session = session;
			// Read from the session once, at construction.
			m_localEndPoint = session.ServerEndPoint;
			m_remoteEndPoint = session.ClientEndPoint;
			m_clientName = session.ClientSoftwareIdentifier;
			m_users = users;

			// Seeded from the session, so a context set by an earlier event handler is visible
			// here.
			Context = session.Context;
		}
	}
}
