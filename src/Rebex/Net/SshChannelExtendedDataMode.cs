namespace Rebex.Net
{
	/// <summary>
	/// Named by SshLibrary.cs contracts only; values are cast onto it.
	/// </summary>
	internal enum SshChannelExtendedDataMode
	{
	}
}
