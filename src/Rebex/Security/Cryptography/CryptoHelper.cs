/*
 * Returns count bytes from the system cryptographic random generator.
 */
using System.Security.Cryptography;

namespace Rebex.Security.Cryptography
{
	internal static class CryptoHelper
	{
		public static byte[] GetRandomBytes(int count) => RandomNumberGenerator.GetBytes(count);
	}
}
