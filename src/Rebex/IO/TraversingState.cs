namespace Rebex.IO
{
	/// <summary>
	/// Information about what is the directory traversal enumerator doing at the moment.
	/// </summary>
	internal enum TraversingState
	{
		/// <summary>
		/// Retrieving directory structure.
		/// </summary>
		HierarchyRetrieving = 0x01,

		/// <summary>
		/// Directory structure is retrieved.
		/// </summary>
		HierarchyRetrieved = 0x02,

		/// <summary>
		/// Retrieving directory contents to <see cref="T:Rebex.IO.FileSystem.DirectoryNode"/>.
		/// </summary>
		DirectoryRetrieving = 0x03,

		/// <summary>
		/// All data was retrieved.
		/// </summary>
		DirectoryRetrieved = 0x04,
	}
}
