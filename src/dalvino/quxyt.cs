using Rebex.Security.Cryptography;

namespace dalvino
{
	/// <summary>
	/// What a server's key exchange asks of its host: algorithm lists, Diffie-Hellman groups and
	/// host keys.
	/// </summary>
	internal interface quxyt
	{
		/// <summary>True when the transport offers strict key exchange.</summary>
		bool vibcn { get; }

		/// <summary>The key-exchange algorithms to offer, from the given comma-separated list.</summary>
		string[] phlyp(string algorithms);

		/// <summary>The host key algorithms to offer.</summary>
		string[] fmmnu();

		/// <summary>The signer for a host key algorithm, or null.</summary>
		yelpj ojkfd(string algorithm);

		/// <summary>Group sizes for group exchange, ascending.</summary>
		int[] rqjtp();

		/// <summary>Parameters of the given group size.</summary>
		bool fcgec(int keySize, out DiffieHellmanParameters parameters);
	}
}
