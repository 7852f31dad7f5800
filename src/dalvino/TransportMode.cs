namespace dalvino
{
	/// <summary>
	/// What a transport session is for.
	/// </summary>
	internal enum TransportMode
	{
		/// <summary>A full server session: key exchange, services, limits.</summary>
		FullSession = 0,

		/// <summary>A refused connection: version exchange and DISCONNECT only.</summary>
		Refusal = 1,
	}
}
