namespace Rebex.IO.FileSystem
{
	/// <summary>
	/// Path services of a file system provider; its paths are written as "DiskPrefix:path".
	/// </summary>
	internal interface IPath
	{
		string DiskPrefix { get; }
		bool DirectoryExists(PhysicalPath path);
	}
}
