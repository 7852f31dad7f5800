/*
 * Holds the decision made before credentials are checked. The allowed methods are fixed at
 * construction, and the object starts rejected with AcceptedMethods None. The handler narrows the
 * methods with Accept, or skips checking with AcceptWithoutAuthentication, which sets External and
 * supplies the user. If it does nothing, the attempt stays rejected. Through the IInternalOptions interface,
 * one string-keyed option holds the SSH authentication method, which defaults to Any.
 */
using System;
using Rebex.Net.Servers.Core;

namespace Rebex.Net.Servers
{
	/// <summary>
	/// Provides data for the PreAuthentication event.
	/// </summary>
	public class PreAuthenticationEventArgs : AuthenticationBaseEventArgs, dalvino.IInternalOptions
	{
		/// <summary>
		/// Fixed at construction; it caps every Accept call.
		/// </summary>
		AuthenticationMethods m_allowed;
		AuthenticationMethods m_accepted;
		ServerUser m_user;
		string m_customMessage;
		Rebex.Security.Certificates.CertificateChain m_certificate;
		SshAuthenticationMethod m_sshAuthMethod;

		internal ServerUser acceptedUser
		{
			get { return m_user; }
			private set { m_user = value; }
		}

		/// <summary>
		/// Gets the authentication methods that were allowed for this session.
		/// </summary>
		public AuthenticationMethods AllowedMethods { get { return m_allowed; } }
		/// <summary>
		/// Gets the authentication methods that were accepted in the last call to the Reject/Accept methods.
		/// </summary>
		public AuthenticationMethods AcceptedMethods { get { return m_accepted; } }

		/// <summary>
		/// Gets or sets an application defined text message to be sent to the client.
		/// </summary>
		public string CustomMessage
		{
			get { return m_customMessage; }
			set { m_customMessage = value; }
		}

		/// <summary>
		/// Gets a certificate of the client, if the client presented one in the negotiation phase of connection.
		/// </summary>
		public Rebex.Security.Certificates.CertificateChain Certificate
		{
			get { return m_certificate; }
			private set { m_certificate = value; }
		}

		/// <summary>
		/// Rejects the current authentication attempt.
		/// </summary>
		public void Reject()
		{
			m_accepted = AuthenticationMethods.None;
		}

		/// <summary>
		/// Accepts the given authentication method for authentication.
		/// </summary>
		/// <param name="methods">The authentication methods that the system should try to perform.</param>
		public void Accept(AuthenticationMethods methods)
		{
			// Intersects with the allowed set and replaces any earlier choice. If A and B are
			// allowed and the handler passes B and C, only B is accepted; C is dropped without an
			// error.
			m_accepted = m_allowed & methods;
		}

		/// <summary>
		/// Like the <see cref="M:Accept(AuthenticationMethod)" /> method, but also sets a context value which will be guaranteed to be associated with subsequent per-authentication events.
		/// </summary>
		/// <param name="methods">The authentication methods that the system should try to perform.</param>
		/// <param name="context">An arbitrary object that might contain authentication information for subsequent authentication call backs.</param>
		public void Accept(AuthenticationMethods methods, object context)
		{
			Accept(methods);
			// Accept runs first, then Context is overwritten with the given value.
			Context = context;
		}

		/// <summary>
		/// Accepts a list of authentication methods for authentication.
		/// </summary>
		/// <param name="methods">An array of authentication methods that are the system will try to perform.</param>
		public void Accept(params AuthenticationMethods[] methods)
		{
			// A null array throws, but an empty array ORs to None, which is the same as Reject.
			if (methods == null)
				throw new ArgumentNullException("methods");
			AuthenticationMethods am = AuthenticationMethods.None;

			foreach (AuthenticationMethods method in methods)
				am |= method;

			Accept(am);
		}

		/// <summary>
		/// Accepts the user without further authentication.
		/// </summary>
		/// <param name="user">The accepted user.</param>
		public void AcceptWithoutAuthentication(ServerUser user)
		{
			// Passes a null context, so the Context inherited from the session is cleared.
			AcceptWithoutAuthentication(user, null);
		}

		/// <summary>
		/// Accepts the user without further authentication. Additionally, supplies a context object which will be guaranteed to be associated with subsequent per-authentication events.
		/// </summary>
		/// <param name="user">The accepted user.</param>
		/// <param name="context">An arbitrary object that might contain authentication information for subsequent authentication call backs.</param>
		public void AcceptWithoutAuthentication(ServerUser user, object context)
		{
			// External is set without masking by AllowedMethods, and the user is stored as given,
			// even when null.
			m_accepted = AuthenticationMethods.External;
			this.acceptedUser = user;
			Context = context;
		}

		internal PreAuthenticationEventArgs(string username, ServerSession session, ServerUserCollection users, AuthenticationMethods authMethods)
			: base(username, session, users)
		{
			m_allowed = authMethods;

			SshAuthMethod = SshAuthenticationMethod.Any;

			// A certificate is exposed only when the session's Connection is a FtpSession; otherwise
			// Certificate stays null.
			var cert = (session.Connection as dalvino.FtpSession);
			if (cert != null)
			{
				Certificate = cert.ClientCertificateChain;
			}
			// Starts rejected, so a handler that never calls Accept denies the attempt.
			Reject();
		}

		#region Security options

		const string SshAuthenticationMethodsKey = "SshAuthenticationMethods";

		internal SshAuthenticationMethod SshAuthMethod
		{
			get { return m_sshAuthMethod; }
			private set { m_sshAuthMethod = value; }
		}

		object dalvino.IInternalOptions.GetOption(string name)
		{
			// Any name other than SshAuthenticationMethods yields dalvino.UnsupportedOption.Value, not null.
			if (name != SshAuthenticationMethodsKey)
				return dalvino.UnsupportedOption.Value;
			return SshAuthMethod;
		}

		/// <summary>
		/// Only the SshAuthenticationMethods key is writable. A value of another type throws
		/// ArgumentException, and any other name throws InvalidOperationException.
		/// </summary>
		void dalvino.IInternalOptions.SetOption(string name, object value)
		{
			if (name == SshAuthenticationMethodsKey)
			{
				if (value is SshAuthenticationMethod)
				{
					SshAuthMethod = (SshAuthenticationMethod)value;
					return;
				}
				else throw new ArgumentException("Invalid argument.", "value");
			}
			throw new InvalidOperationException("Unsupported option.");
		}

		#endregion
	}
}
