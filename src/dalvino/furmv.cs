namespace dalvino
{
	/// <summary>
	/// What a transport session is for.
	/// </summary>
	internal enum furmv
	{
		/// <summary>A full server session: key exchange, services, limits.</summary>
		tjqsk = 0,

		/// <summary>A refused connection: version exchange and DISCONNECT only.</summary>
		hwouw = 1,
	}
}
