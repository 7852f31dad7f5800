/*
 * Carries a password change request with the old and new passwords. Accepted defaults to false, so
 * the change is refused unless the handler calls Accept. Accept and Reject only set the flag, so
 * the last call wins. CustomMessage holds optional text for the client.
 */
namespace Rebex.Net.Servers
{
	/// <summary>
	/// Provides data for the ChangePassword event.
	/// </summary>
	public class ChangePasswordEventArgs : AuthenticationBaseEventArgs
	{
		bool m_accepted;
		string m_oldPassword;
		string m_newPassword;
		string m_customMessage;

		/// <summary>
		/// The setter is internal, so server code can also change the outcome.
		/// </summary>
		internal bool Accepted
		{
			get { return m_accepted; }
			set { m_accepted = value; }
		}

		/// <summary>
		/// Gets the old password used for the Password change event.
		/// </summary>
		public string OldPassword
		{
			get { return m_oldPassword; }
			private set { m_oldPassword = value; }
		}

		/// <summary>
		/// Gets the new password used for the Password change event.
		/// </summary>
		public string NewPassword
		{
			get { return m_newPassword; }
			private set { m_newPassword = value; }
		}

		/// <summary>
		/// Gets or sets an application defined text message to be sent to the client.
		/// </summary>
		public string CustomMessage
		{
			get { return m_customMessage; }
			set { m_customMessage = value; }
		}

		/// <summary>
		/// Accepts the password change.
		/// </summary>
		public void Accept()
		{
			Accepted = true;
		}

		/// <summary>
		/// Rejects the password change.
		/// </summary>
		public void Reject()
		{
			Accepted = false;
		}

		internal ChangePasswordEventArgs(string username, ServerSession session, ServerUserCollection users, string oldPassword, string newPassword) :
			base(username, session, users)
		{
			// Both passwords are stored as given, with no checks on null or content.
			OldPassword = oldPassword;
			NewPassword = newPassword;
		}
	}
}
