using System;

namespace Rebex.Net
{
	/// <summary>
	/// SSH host key algorithms. Each is a distinct bit; a composite key combines its two parts,
	/// and Certificate marks a key held in an X.509 certificate.
	/// </summary>
	[Flags]
	public enum SshHostKeyAlgorithm
	{
		None = 0,
		RSA = 1,
		DSS = 2,
		ED25519 = 4,
		ECDsaNistP256 = 8,
		ECDsaNistP384 = 16,
		ECDsaNistP521 = 32,
		ECDsaSecp256k1 = 64,
		MLDsa44 = 128,
		MLDsa65 = 256,
		MLDsa87 = 512,
		Certificate = 1024,
	}
}
