/*
 * The ssh-userauth service (RFC 4252, keyboard-interactive from RFC 4256). For each request it
 * takes the IAuthenticationModule of the named service and user from the provider (a new one whenever the client
 * changes either), accepts only the methods that module lists and hands each credential to it. A
 * full success starts the connection service; a partial one answers FAILURE with partial success
 * and the methods left. When the user object gives a multi-factor callback, a full success first
 * asks for a code through keyboard-interactive. keyboard-interactive alone asks for the password.
 * The banner goes out before the first reply; the MaxAuthenticationAttempts-th failure ends the
 * session (the "none" probe is not counted).
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Rebex.Net;

namespace dalvino
{
	internal class SshAuthenticationService : SshAuthenticationServiceBase
	{
		private const byte MsgRequest = 50;
		private const byte MsgFailure = 51;
		private const byte MsgSuccess = 52;
		private const byte MsgBanner = 53;
		private const byte MsgPkOk = 60;
		private const byte MsgInfoRequest = 60;
		private const byte MsgInfoResponse = 61;
		private const string KeyboardInteractive = "keyboard-interactive";

		private readonly SshServerTransport transport;
		private readonly ISessionHost provider;
		private string banner;
		private IAuthenticationModule module;
		private string moduleService;
		private string moduleUser;
		private int failures;
		private bool authenticated;
		/// <summary>
		/// Which keyboard-interactive prompt awaits its INFO_RESPONSE; any new request drops it.
		/// </summary>
		private bool passwordPrompt;
		private bool codePrompt;
		/// <summary>
		/// Set after a full success whose user has a multi-factor callback: the login completes
		/// only when the callback accepts a code.
		/// </summary>
		private IAuthenticatedUser mfaUser;
		private Func<string, Task<bool?>> mfaCallback;

		public SshAuthenticationService(SshServerTransport transport, ISessionHost provider)
		{
			this.transport = transport;
			this.provider = provider;
		}

		/// <summary>
		/// Sets the banner text; null or empty sends none.
		/// </summary>
		internal void SetBanner(string banner)
		{
			this.banner = banner;
		}

		internal override Task HandleMessageAsync(byte messageNumber, SshPacketBuffer packet)
		{
			// Requests after a success are ignored (RFC 4252 section 5.1), and so is a response
			// no prompt asked for.
			if (authenticated)
				return Task.CompletedTask;
			if (messageNumber == MsgRequest)
				return ProcessRequestAsync(packet);
			if (messageNumber == MsgInfoResponse && (passwordPrompt || codePrompt))
				return ProcessInfoResponseAsync(packet);
			return Task.CompletedTask;
		}

		private async Task ProcessRequestAsync(SshPacketBuffer packet)
		{
			string user = packet.ReadText();
			string service = packet.ReadText();
			string method = packet.ReadText();
			passwordPrompt = false;
			codePrompt = false;

			if (!string.IsNullOrEmpty(banner))
			{
				using (SshPacketBuffer message = new SshPacketBuffer())
				{
					message.WriteByte(MsgBanner);
					message.WriteString(banner);
					message.WriteString("");
					await transport.SendAsync(message).ConfigureAwait(false);
				}
				banner = null;
			}

			if (module == null || user != moduleUser || service != moduleService)
			{
				module = provider.CreateAuthenticationModule(transport, transport.RemoteEndPoint, service, user);
				moduleUser = user;
				moduleService = service;
				mfaUser = null;
				mfaCallback = null;
			}
			await module.InitializeAsync().ConfigureAwait(false);
			if (!module.IsAuthenticationAllowed())
				throw new SshException(false, SshDisconnectReason.ServiceNotAvailable, "Service not supported by the server.");

			// The first factor has succeeded: only the code prompt is left.
			if (mfaUser != null)
			{
				if (method == KeyboardInteractive)
				{
					codePrompt = true;
					await SendInfoRequestAsync("Verification code: ").ConfigureAwait(false);
				}
				else
				{
					await SendFailureAsync(new[] { KeyboardInteractive }, true).ConfigureAwait(false);
				}
				return;
			}

			AuthenticationHandler result = null;
			switch (method == "none" || module.GetAvailableMethods().Contains(method) ? method : null)
			{
				case "none":
					IAuthenticatedUser externalUser = module.AuthenticateNone();
					if (externalUser != null)
						await SucceedAsync(externalUser).ConfigureAwait(false);
					else
						await SendFailureAsync(module.GetAvailableMethods(), false).ConfigureAwait(false);
					return;

				case "password":
					bool change = packet.ReadBoolean();
					string password = packet.ReadText();
					if (change)
					{
						// A change the ChangePassword event saves logs in with the new password.
						string newPassword = packet.ReadText();
						if (await module.ChangePasswordAsync(password, newPassword).ConfigureAwait(false))
							result = await module.AuthenticatePasswordAsync(newPassword).ConfigureAwait(false);
					}
					else
					{
						result = await module.AuthenticatePasswordAsync(password).ConfigureAwait(false);
					}
					break;

				case "publickey":
					bool signed = packet.ReadBoolean();
					string algorithm = packet.ReadText();
					byte[] blob = packet.ReadBinary();
					SshPublicKey key;
					try
					{
						key = new SshPublicKey(blob);
					}
					catch (Exception)
					{
						// A key the server cannot read is refused like a wrong one.
						break;
					}
					if (!signed)
					{
						if (await module.QueryPublicKeyAsync(key, algorithm).ConfigureAwait(false))
						{
							using (SshPacketBuffer message = new SshPacketBuffer())
							{
								message.WriteByte(MsgPkOk);
								message.WriteString(algorithm);
								message.WriteBinary(blob);
								await transport.SendAsync(message).ConfigureAwait(false);
							}
							return;
						}
						break;
					}
					byte[] signature = packet.ReadBinary();
					// The client signed the session id and the request up to the signature.
					byte[] data;
					using (SshPacketBuffer signedData = new SshPacketBuffer())
					{
						signedData.WriteBinary(transport.SessionId);
						signedData.WriteByte(MsgRequest);
						signedData.WriteString(user);
						signedData.WriteString(service);
						signedData.WriteString(method);
						signedData.WriteBoolean(true);
						signedData.WriteString(algorithm);
						signedData.WriteBinary(blob);
						data = signedData.ToArray();
					}
					result = await module.AuthenticatePublicKeyAsync(key, signature, data, algorithm).ConfigureAwait(false);
					break;

				case KeyboardInteractive:
					// The module has no prompts of its own, so the password is asked for.
					if (module.GetKeyboardInteractiveHandler() == null)
					{
						passwordPrompt = true;
						await SendInfoRequestAsync("Password: ").ConfigureAwait(false);
						return;
					}
					break;
			}
			await CompleteAsync(result).ConfigureAwait(false);
		}

		private async Task ProcessInfoResponseAsync(SshPacketBuffer packet)
		{
			int count = packet.ReadInt32();
			string answer = count == 1 ? packet.ReadText() : null;
			if (passwordPrompt)
			{
				passwordPrompt = false;
				AuthenticationHandler result = answer == null ? null : await module.AuthenticatePasswordAsync(answer).ConfigureAwait(false);
				await CompleteAsync(result).ConfigureAwait(false);
				return;
			}

			bool? accepted = answer == null ? false : await mfaCallback(answer).ConfigureAwait(false);
			// No decision yet: the code is asked for again.
			if (accepted == null)
			{
				await SendInfoRequestAsync("Verification code: ").ConfigureAwait(false);
				return;
			}
			codePrompt = false;
			if (accepted == true)
			{
				await SucceedAsync(mfaUser).ConfigureAwait(false);
				return;
			}
			CountFailure();
			await SendFailureAsync(new[] { KeyboardInteractive }, false).ConfigureAwait(false);
		}

		/// <summary>
		/// Answers a credential check: null is a failure, a multi-factor result a partial success,
		/// and a full success either logs in or waits for the user's code.
		/// </summary>
		private async Task CompleteAsync(AuthenticationHandler result)
		{
			if (result == null)
			{
				CountFailure();
				await SendFailureAsync(module.GetAvailableMethods(), false).ConfigureAwait(false);
				return;
			}
			if (result.IsMultiFactor)
			{
				await SendFailureAsync(result.AdditionalMethods, true).ConfigureAwait(false);
				return;
			}
			Func<string, Task<bool?>> callback;
			IDictionary<string, object> options;
			if (result.TryGetKeyboardInteractiveHandler(out callback, out options))
			{
				mfaUser = result.Provider;
				mfaCallback = callback;
				await SendFailureAsync(new[] { KeyboardInteractive }, true).ConfigureAwait(false);
				return;
			}
			await SucceedAsync(result.Provider).ConfigureAwait(false);
		}

		private void CountFailure()
		{
			failures++;
			int limit = transport.MaxAuthenticationAttempts;
			if (limit > 0 && failures >= limit)
				throw new SshException(false, SshDisconnectReason.NoMoreAuthMethodsAvailable, "Too many authentication attempts.");
		}

		private async Task SucceedAsync(IAuthenticatedUser user)
		{
			authenticated = true;
			transport.AuthenticatedUser = user.GetUser();
			transport.SetConnectionService(transport.CreateConnectionService(moduleService, user));
			using (SshPacketBuffer message = new SshPacketBuffer())
			{
				message.WriteByte(MsgSuccess);
				await transport.SendAsync(message).ConfigureAwait(false);
			}
		}

		private async Task SendFailureAsync(IEnumerable<string> methods, bool partialSuccess)
		{
			using (SshPacketBuffer message = new SshPacketBuffer())
			{
				message.WriteByte(MsgFailure);
				message.WriteNameList(methods);
				message.WriteBoolean(partialSuccess);
				await transport.SendAsync(message).ConfigureAwait(false);
			}
		}

		private async Task SendInfoRequestAsync(string prompt)
		{
			using (SshPacketBuffer message = new SshPacketBuffer())
			{
				message.WriteByte(MsgInfoRequest);
				message.WriteString("");
				message.WriteString("");
				message.WriteString("");
				message.WriteInt32(1);
				message.WriteString(prompt);
				message.WriteBoolean(false);
				await transport.SendAsync(message).ConfigureAwait(false);
			}
		}
	}
}
