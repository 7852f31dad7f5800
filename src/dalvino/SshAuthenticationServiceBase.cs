using System.Threading.Tasks;

namespace dalvino
{
	/// <summary>
	/// The SSH service that runs user authentication; the transport hands it messages 50 to 79.
	/// </summary>
	internal abstract class SshAuthenticationServiceBase
	{
		/// <summary>
		/// Handles one message; packet is read from just past the message number.
		/// </summary>
		internal abstract Task HandleMessageAsync(byte messageNumber, SshPacketBuffer packet);

		/// <summary>
		/// Called once when the transport ends.
		/// </summary>
		internal virtual Task CloseAsync()
		{
			return Task.CompletedTask;
		}
	}
}
