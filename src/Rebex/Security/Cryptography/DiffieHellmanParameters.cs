namespace Rebex.Security.Cryptography
{
	/// <summary>
	/// A finite-field Diffie-Hellman group: prime P and generator G, unsigned big-endian.
	/// </summary>
	internal struct DiffieHellmanParameters
	{
		public byte[] P;
		public byte[] G;
	}
}
