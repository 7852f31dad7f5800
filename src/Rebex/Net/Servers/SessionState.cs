namespace Rebex.Net.Servers
{
	/// <summary>
	/// State of a <see cref="ServerSession"/>.
	/// </summary>
	public enum SessionState
	{
		/// <summary>The session is connected.</summary>
		Connected = 0,

		/// <summary>The session has ended.</summary>
		Disconnected = 1,
	}
}
