namespace dalvino
{
	/// <summary>
	/// Host key bound to the negotiated host key algorithm.
	/// </summary>
	internal interface yelpj
	{
		/// <summary>The public host key blob (K_S).</summary>
		byte[] csduj();

		/// <summary>The signature blob over the given exchange hash.</summary>
		byte[] zesvs(byte[] data);
	}
}
