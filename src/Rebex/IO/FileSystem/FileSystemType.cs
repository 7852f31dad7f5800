namespace Rebex.IO.FileSystem
{
	/// <summary>
	/// Specifies the type of the file system.
	/// </summary>
	internal enum FileSystemType
	{
		/// <summary>
		/// Read-only directory traverser.
		/// </summary>
		ReadOnly = 1,

		/// <summary>
		/// Allows reading and modifying directory tree.
		/// </summary>
		ReadWrite = 2
	}
}
