namespace dalvino
{
	/// <summary>
	/// Host key bound to the negotiated host key algorithm.
	/// </summary>
	internal interface IHostKeySigner
	{
		/// <summary>The public host key blob (K_S).</summary>
		byte[] GetPublicKey();

		/// <summary>The signature blob over the given exchange hash.</summary>
		byte[] Sign(byte[] data);
	}
}
