namespace Rebex.Security.Cryptography.Pkcs
{
	/// <summary>
	/// Named by SshLibrary.cs contracts only.
	/// </summary>
	internal sealed class PrivateKeyInfo
	{
	}
}
