/*
 * Describes a closed session. The client and server endpoints are copied at construction. The user
 * is read from the session each time the property is accessed.
 */
using System;
using System.Net;

namespace Rebex.Net.Servers
{
	/// <summary>
	/// Provides data for the Disconnected event.
	/// </summary>
	public class DisconnectedEventArgs : EventArgs
	{
		readonly ServerSession m_session;
		readonly System.Net.EndPoint m_clientEndPoint;
		readonly System.Net.EndPoint m_serverEndPoint;

		/// <summary>
		/// Gets the session within which the event occured.
		/// </summary>
		public ServerSession Session { get { return m_session; } }
		/// <summary>
		/// Gets the user who initiated the session. Null if the client was not authenticated.
		/// </summary>
		public ServerUser User
		{
			// Read live from the session, so it reflects the session's user at the moment of
			// access, not at disconnect.
			get { return m_session == null ? null : m_session.User; }
		}

		/// <summary>
		/// Gets the remote (client) endpoint IP address for the connection.
		/// </summary>
		public IPAddress ClientAddress { get { return dalvino.EndPointHelper.GetAddress(m_clientEndPoint); } }
		/// <summary>
		/// Gets the remote (client) endpoint for the connection.
		/// </summary>
		public EndPoint ClientEndPoint { get { return m_clientEndPoint; } }
		/// <summary>
		/// Gets the local (server) endpoint IP address for the connection.
		/// </summary>
		public IPAddress ServerAddress { get { return dalvino.EndPointHelper.GetAddress(m_serverEndPoint); } }
		/// <summary>
		/// Gets the local (server) endpoint for the connection.
		/// </summary>
		public EndPoint ServerEndPoint { get { return m_serverEndPoint; } }

		internal DisconnectedEventArgs(ServerSession session)
			: base()
		{
			// The constructor dereferences session, so it must not be null.
			m_clientEndPoint = session.ClientEndPoint;
			m_serverEndPoint = session.ServerEndPoint;
			m_session = session;
		}
	}
}
