namespace Rebex.Security.Cryptography
{
	/// <summary>
	/// Named by SshLibrary.cs contracts only; values are cast onto it.
	/// </summary>
	internal enum SymmetricKeyAlgorithmId
	{
	}
}
