/*
 * Reports a run-time error together with the session it happened in, that session's ID and the
 * type of the server module involved. All values are set once at construction and are read-only
 * afterwards.
 */
using System;

namespace Rebex.Net.Servers
{
	/// <summary>
	/// Provides data for the Error server event.
	/// </summary>
	public class ErrorEventArgs : EventArgs
	{
		ServerSession m_session;
		int m_sessionId;
		Type m_moduleType;
		Exception m_error;

		/// <summary>
		/// Gets the session within which the event occurred.
		/// </summary>
		public ServerSession Session
		{
			get { return m_session; }
			private set { m_session = value; }
		}

		/// <summary>
		/// Gets the ID of the session within which the event occurred.
		/// </summary>
		public int SessionId
		{
			get { return m_sessionId; }
			private set { m_sessionId = value; }
		}

		/// <summary>
		/// Gets the type of the server module within which the error occurred.
		/// </summary>
		public Type ModuleType
		{
			get { return m_moduleType; }
			private set { m_moduleType = value; }
		}

		/// <summary>
		/// Gets the Exception object representing the run-time error that triggered the event.
		/// </summary>
		public Exception Error
		{
			get { return m_error; }
			private set { m_error = value; }
		}

		internal ErrorEventArgs(ServerSession session, Type moduleType, Exception error) :
			base()
		{
			Session = session;
			// The session is dereferenced here, so it must not be null; the ID is copied once, at
			// construction.
			SessionId = session.Id;
			ModuleType = moduleType;
			Error = error;
		}
	}
}
