namespace Rebex.Net.Servers.Core
{
	/// <summary>
	/// The server's answer before a protocol negotiates: go on, or refuse with a message and a
	/// reason code (the SSH disconnect reason).
	/// </summary>
	internal class NegotiationResponse
	{
		public NegotiationResponse(bool accept, string message, int reason)
		{
			Accept = accept;
			Message = message;
			Reason = reason;
		}

		public bool Accept { get; private set; }

		public string Message { get; private set; }

		public int Reason { get; private set; }
	}
}
