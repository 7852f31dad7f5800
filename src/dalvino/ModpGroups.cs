/*
 * Maps a fixed group number to the matching predefined Diffie-Hellman group from the BouncyCastle
 * library, converted into the library's own DiffieHellmanParameters as unsigned big-endian byte
 * arrays.
 */
extern alias BCPkg;

using System;
using Rebex.Security.Cryptography;
using Groups = BCPkg::Org.BouncyCastle.Crypto.Agreement.DHStandardGroups;
using DHParameters = BCPkg::Org.BouncyCastle.Crypto.Parameters.DHParameters;

namespace dalvino
{
	/// <summary>
	/// The fixed MODP groups of RFC 2409 and RFC 3526, by group number.
	/// </summary>
	internal static class ModpGroups
	{
		/// <summary>
		/// Only the seven listed numbers are accepted; any other, such as 1 or 3, throws
		/// ArgumentOutOfRangeException.
		/// </summary>
		public static DiffieHellmanParameters GetParameters(int group)
		{
			switch (group)
			{
				case 2:
					return Convert(Groups.rfc2409_1024);
				case 5:
					return Convert(Groups.rfc3526_1536);
				case 14:
					return Convert(Groups.rfc3526_2048);
				case 15:
					return Convert(Groups.rfc3526_3072);
				case 16:
					return Convert(Groups.rfc3526_4096);
				case 17:
					return Convert(Groups.rfc3526_6144);
				case 18:
					return Convert(Groups.rfc3526_8192);
				default:
					throw new ArgumentOutOfRangeException("group");
			}
		}

		private static DiffieHellmanParameters Convert(DHParameters parameters)
		{
			// ToByteArrayUnsigned drops any leading sign byte, so P and G hold the bare magnitude.
			return new DiffieHellmanParameters { P = parameters.P.ToByteArrayUnsigned(), G = parameters.G.ToByteArrayUnsigned() };
		}
	}
}
