using System.Collections.Generic;
using dalvino;
using Rebex.Security.Cryptography;

namespace Rebex.Net.Servers.Core
{
	/// <summary>
	/// Diffie-Hellman groups offered in group exchange, by size in bits (the MODP groups of RFC
	/// 2409 and RFC 3526).
	/// </summary>
	public class DiffieHellmanParametersCache
	{
		private static readonly int[] Sizes = { 1024, 1536, 2048, 3072, 4096, 6144, 8192 };
		private static readonly int[] Groups = { 2, 5, 14, 15, 16, 17, 18 };

		/// <summary>True when a group of a size between min and max (inclusive) is held.</summary>
		internal bool HasKeySizeBetween(int min, int max)
		{
			return GetSupportedKeySizes(min, max).Length > 0;
		}

		/// <summary>
		/// Gets the parameters of the given size, or of the nearest larger size held.
		/// </summary>
		internal DiffieHellmanParameters GetDiffieHellmanParameters(int keySize)
		{
			for (int i = 0; i < Sizes.Length; i++)
			{
				if (Sizes[i] >= keySize)
					return ModpGroups.GetParameters(Groups[i]);
			}
			return ModpGroups.GetParameters(Groups[Groups.Length - 1]);
		}

		/// <summary>
		/// Gets the sizes held between min and max (inclusive), ascending.
		/// </summary>
		public int[] GetSupportedKeySizes(int min, int max)
		{
			var list = new List<int>();
			foreach (int size in Sizes)
			{
				if (size >= min && size <= max)
					list.Add(size);
			}
			return list.ToArray();
		}
	}
}
