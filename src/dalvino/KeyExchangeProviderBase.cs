/*
 * Leaves every key-exchange answer abstract except OffersStrictKex, which is fixed at true for
 * every derived provider.
 */
using Rebex.Net;
using Rebex.Security.Cryptography;

namespace dalvino
{
	/// <summary>
	/// Base of a host's key-exchange answers over its SshParameters.
	/// </summary>
	internal abstract class KeyExchangeProviderBase : IKeyExchangeProvider
	{
		/// <summary>
		/// Each derived provider supplies its own SshParameters through this member.
		/// </summary>
		protected abstract SshParameters GetParameters();

		/// <summary>
		/// The property is not virtual, so a derived class cannot override it to turn strict key
		/// exchange off.
		/// </summary>
		public bool OffersStrictKex => true;

		public abstract string[] FilterKeyExchangeAlgorithms(string algorithms);

		public abstract string[] GetHostKeyAlgorithms();

		public abstract IHostKeySigner GetHostKeySigner(string algorithm);

		public abstract int[] GetDiffieHellmanKeySizes();

		public abstract bool TryGetDiffieHellmanParameters(int keySize, out DiffieHellmanParameters parameters);
	}
}
