namespace Rebex.IO.FileSystem
{
	/// <summary>
	/// Gives the file system a provider's files are served from.
	/// </summary>
	internal interface IFileManager
	{
		CoreFileSystemProvider CoreProvider { get; }
	}
}
