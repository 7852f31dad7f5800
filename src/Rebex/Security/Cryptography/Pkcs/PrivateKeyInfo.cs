/*
 * A sealed class with no members, holding no data or behavior.
 */
namespace Rebex.Security.Cryptography.Pkcs
{
	internal sealed class PrivateKeyInfo
	{
	}
}
