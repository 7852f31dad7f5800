namespace dalvino
{
	/// <summary>
	/// A base of SshLibrary.cs contracts; nothing else names it.
	/// </summary>
	internal interface IKeyedHash
	{
	}
}
