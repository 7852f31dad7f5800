using Rebex.Security.Cryptography;

namespace dalvino
{
	/// <summary>
	/// What a server's key exchange asks of its host: algorithm lists, Diffie-Hellman groups and
	/// host keys.
	/// </summary>
	internal interface IKeyExchangeProvider
	{
		/// <summary>True when the transport offers strict key exchange.</summary>
		bool OffersStrictKex { get; }

		/// <summary>The key-exchange algorithms to offer, from the given comma-separated list.</summary>
		string[] FilterKeyExchangeAlgorithms(string algorithms);

		/// <summary>The host key algorithms to offer.</summary>
		string[] GetHostKeyAlgorithms();

		/// <summary>The signer for a host key algorithm, or null.</summary>
		IHostKeySigner GetHostKeySigner(string algorithm);

		/// <summary>Group sizes for group exchange, ascending.</summary>
		int[] GetDiffieHellmanKeySizes();

		/// <summary>Parameters of the given group size.</summary>
		bool TryGetDiffieHellmanParameters(int keySize, out DiffieHellmanParameters parameters);
	}
}
