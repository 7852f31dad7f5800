namespace dalvino
{
	/// <summary>
	/// SSH_MSG_DISCONNECT reason codes (RFC 4253 section 11.1).
	/// </summary>
	internal enum SshDisconnectReason
	{
		HostNotAllowedToConnect = 1,

		/// <summary>Protocol error.</summary>
		ProtocolError = 2,

		/// <summary>Key exchange failed.</summary>
		KeyExchangeFailed = 3,

		MacError = 5,
		CompressionError = 6,

		/// <summary>Service not available.</summary>
		ServiceNotAvailable = 7,

		ProtocolVersionNotSupported = 8,
		HostKeyNotVerifiable = 9,
		ConnectionLost = 10,
		ByApplication = 11,
		TooManyConnections = 12,
		AuthCancelledByUser = 13,
		NoMoreAuthMethodsAvailable = 14,
		IllegalUserName = 15,
	}
}
