/*
 * Declares no members, so it names no symmetric algorithm at all.
 */
namespace Rebex.Security.Cryptography
{
	internal enum SymmetricKeyAlgorithmId
	{
	}
}
