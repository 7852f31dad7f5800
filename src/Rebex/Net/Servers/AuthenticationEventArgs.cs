/*
 * Carries one authentication attempt, with the credentials read live from the AuthenticationCredentials data:
 * password, public key and handle. The handler calls Accept with a user, AcceptPartially to
 * confirm the credentials without logging in (SSH), or Reject. acceptedUser stays null until the
 * handler accepts, so doing nothing rejects. Signature details are readable as named options
 * through IInternalOptions, but setting an option always throws.
 */
using System;
using Rebex.Net.Servers.Core;

namespace Rebex.Net.Servers
{
	/// <summary>
	/// Provides data for the AuthenticationBasic event.
	/// </summary>
	public class AuthenticationEventArgs : AuthenticationBaseEventArgs, dalvino.IInternalOptions
	{
		readonly Core.Server.AuthenticationCredentials m_authData;
		Rebex.Security.Certificates.CertificateChain m_certificate;

		ServerUser m_acceptedUser;
		bool m_partiallyAccepted;
		/// <summary>
		/// PartiallyAccepted comes in through the constructor, while AcceptingPartially records the
		/// handler's own partial decision.
		/// </summary>
		bool m_partiallyAccepting;

		/// <summary>
		/// Gets the password that was used for this authentication operation. Null if not supplied.
		/// </summary>
		public string Password
		{
			get { return m_authData.Password; }
		}


		/// <summary>
		/// The public key that was used for this authentication operation.  Null if not supplied.
		/// </summary>
		public SshPublicKey Key
		{
			get { return m_authData.PublicKey; }
		}


		/// <summary>
		/// Gets or sets an application defined text message to be sent to the client.
		/// </summary>
		public string CustomMessage { get; set; }


		/// <summary>
		/// Gets a certificate of the client, if the client presented one in the negotiation phase of connection.
		/// </summary>
		public Rebex.Security.Certificates.CertificateChain Certificate
		{
			get { return m_certificate; }
			private set { m_certificate = value; }
		}

		internal IntPtr AuthHandle
		{
			get { return m_authData.Token; }
		}


		internal ServerUser acceptedUser
		{
			get { return m_acceptedUser; }
			private set { m_acceptedUser = value; }
		}

		/// <summary>
		/// Returns true if the authentication attempt was partially accepted.
		/// </summary>
		public bool PartiallyAccepted
		{
			get { return m_partiallyAccepted; }
			private set { m_partiallyAccepted = value; }
		}

		internal bool AcceptingPartially
		{
			get { return m_partiallyAccepting; }
			private set { m_partiallyAccepting = value ; }
		}


		/// <summary>
		/// Accepts the authentication of the given user.
		/// </summary>
		/// <param name="user">The ServerUser object to be used for the session.</param>
		public void Accept(ServerUser user)
		{
			// ServerUser.None counts as a real user only when the KeyOnly flag (IsQuery) is set;
			// otherwise it becomes null, so the call acts like Reject.
			if (user == ServerUser.None && !m_authData.IsQuery)
				user = null;
			acceptedUser = user;
			// A full accept clears any earlier AcceptPartially call.
			AcceptingPartially = false;
		}

		/// <summary>
		/// Accepts the authentication of the given user. Additionally, supplies a context object which will be guaranteed to be associated with subsequent per-authentication events.
		/// </summary>
		/// <param name="user">The ServerUser object to be used for the session.</param>
		/// <param name="context">An arbitrary object that might contain authentication information for subsequent authentication call backs.</param>
		public void Accept(ServerUser user, object context)
		{
			Accept(user);
			Context = context;
		}

		/// <summary>
		/// (SSH only) Accepts the current information supplied by the client as a part of an authentication attempt (currently, the user name and the password or public key) as submittable. 
		/// This is used in SSH protocol to verify whether the information supplied by the client is valid without actually authenticating the user, and is only valid for password and public key authentication.
		/// </summary>
		public void AcceptPartially()
		{
			// Once the constructor has marked the attempt as partially accepted, a second partial
			// acceptance throws.
			if (PartiallyAccepted)
				throw new InvalidOperationException("The user has already supplied both the password and public key during this authentication session.");

			AcceptPartially((ServerUser)null);
		}

		/// <summary>
		/// Skips the PartiallyAccepted check and may record a user along with the partial flag.
		/// </summary>
		internal void AcceptPartially(ServerUser user)
		{
			acceptedUser = user;
			AcceptingPartially = true;
		}

		/// <summary>
		/// (SSH only) Accepts the current information supplied by the client as a part of an authentication attempt (currently, the user name and the password or public key) as submittable.
		/// This is used in SSH protocol to verify whether the information supplied by the client is valid without actually authenticating the user, and is only valid for password and public key authentication.
		/// </summary>
		/// <param name="context">An arbitrary object that might contain authentication information for subsequent authentication call backs.</param>
		public void AcceptPartially(object context)
		{
			// If AcceptPartially throws, Context is left unchanged.
			AcceptPartially();
			Context = context;
		}

		/// <summary>
		/// Rejects the authentication of the current user.
		/// </summary>
		public void Reject()
		{
			// Clears both the user and the partial flag; Context is kept.
			acceptedUser = null;
			AcceptingPartially = false;
		}

		#region Security options

		const string KeyOnlyOption = "KeyOnly";
		const string SignatureOption = "Signature";
		const string SignedDataOption = "SignedData";

		const string KeyAlgorithmOption = "KeyAlgorithmId";

		object dalvino.IInternalOptions.GetOption(string name)
		{
			// Named options map to fields of the authentication data. Unknown names return null,
			// while PreAuthenticationEventArgs returns dalvino.UnsupportedOption.Value for them.
			switch (name)
			{
				case KeyOnlyOption:
					return m_authData.IsQuery;
				case KeyAlgorithmOption:
					return m_authData.Algorithm;
				case SignedDataOption:
					return m_authData.Data;
				case SignatureOption:
					var value = m_authData.Signature;
					if (value != null)
					{
						string oid;
						// A present signature is run through SshPublicKey.ParseSignature and the out oid is
						// discarded; a null signature is returned as null.
						value = SshPublicKey.ParseSignature(m_authData.Signature, out oid);
					}
					return value;
				default:
					return null;
			}
		}

		void dalvino.IInternalOptions.SetOption(string name, object value)
		{
			// Options on this event are read-only.
			throw new NotSupportedException();
		}

		#endregion

		internal AuthenticationEventArgs(string username, ServerSession session, ServerUserCollection users, Core.Server.AuthenticationCredentials authData, bool partially)
			: base(username, session, users)
		{
			m_authData = authData;
			PartiallyAccepted = partially;

			// The certificate comes from the public key when one was supplied; otherwise it comes
			// from the session's FtpSession, if there is one.
			SshPublicKey key = authData.PublicKey;
			if (key != null)
				Certificate = key.GetCertificateChain();
			else
			{
				var cert = session.Connection as dalvino.FtpSession;
				if (cert != null)
				{
					Certificate = cert.ClientCertificateChain;
				}
			}
		}
	}
}
