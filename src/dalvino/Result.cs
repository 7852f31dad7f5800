namespace dalvino
{
	/// <summary>
	/// A value type of SshLibrary.cs contracts; nothing else names it.
	/// </summary>
	internal sealed class Result<T>
	{
	}
}
