/*
 * Holds the accept or reject decision for a new socket connection, made before any session exists,
 * so only the two endpoints are known. Accept starts true. Reason starts at 0, and CustomMessage
 * and Context start null. The handler may change any of them, and none of them is validated here.
 * The class documentation notes that the server closes the socket when Accept is false.
 */
using System;
using System.Net;

namespace Rebex.Net.Servers
{
	/// <summary>
	/// Provides data for the Connecting and Connected server events.
	/// </summary>
	public class ConnectingEventArgs : EventArgs
	{
		private readonly EndPoint m_localEndPoint;
		private readonly EndPoint m_remoteEndPoint;
		private bool m_accept;
		private object m_context;
		private string m_customMessage;
		/// <summary>
		/// Any int is stored; no range or meaning is checked here.
		/// </summary>
		private int m_reason;

		/// <summary>
		/// Gets the remote (client) endpoint IP address for the connection.
		/// </summary>
		public IPAddress ClientAddress { get { return dalvino.EndPointHelper.GetAddress(m_remoteEndPoint); } }
		/// <summary>
		/// Gets the remote (client) endpoint for the connection.
		/// </summary>
		public EndPoint ClientEndPoint { get { return m_remoteEndPoint; } }
		/// <summary>
		/// Gets the local (server) endpoint IP address for the connection.
		/// </summary>
		public IPAddress ServerAddress { get { return dalvino.EndPointHelper.GetAddress(m_localEndPoint); } }
		/// <summary>
		/// Gets the local (server) endpoint for the connection.
		/// </summary>
		public EndPoint ServerEndPoint { get { return m_localEndPoint; } }

		/// <summary>
		/// If the handler does not specify Accept = false, the server accepts the connection. Otherwise, the server closes the socket connection.
		/// </summary>
		public bool Accept
		{
			get { return m_accept; }
			set { m_accept = value; }
		}

		/// <summary>
		/// Gets and sets a context object to be used to associate the event with a specific custom context.
		/// </summary>
		public object Context
		{
			get { return m_context; }
			set { m_context = value; }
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
		/// Gets or sets a reason identifier for a rejected connection.
		/// </summary>
		public int Reason
		{
			get { return m_reason; }
			set { m_reason = value; }
		}

		internal ConnectingEventArgs(System.Net.EndPoint remoteEndPoint, System.Net.EndPoint localEndPoint)
			: base()
		{
			this.m_remoteEndPoint = remoteEndPoint;
			this.m_localEndPoint = localEndPoint;
			// Defaults to true, so a handler that leaves Accept alone lets the client in.
			this.m_accept = true;
		}
	}
}
