namespace Rebex.IO
{
	/// <summary>
	/// Specifies mode in which <see cref="M:Rebex.IO.FileSet.Traverse(Rebex.IO.FileSystem.IFileSystem,System.String,Rebex.IO.TraversalMode,System.String,Rebex.IO.FileSetVisitor)"/> method traverses the file system.
	/// </summary>
	internal enum TraversalMode
	{
		/// <summary>
		/// Traverse all files and subdirectories. This method traverses all subdirectories unconditionally, but the behavior regarding search patterns is different for files and directories. For files, only those that match the search pattern include the <see cref="F:Rebex.IO.FileSetMatchMode.MatchFile"/> match mode. And the file set operation is applied to them. For directories, all subdirectories are provided with <see cref="F:Rebex.IO.FileSetMatchMode.TraverseDirectory"/> match mode, even if they do not match the search pattern. If they match the pattern they are provided with the <see cref="F:Rebex.IO.FileSetMatchMode.MatchDirectory"/> match mode and the file set operation is applied to them as well.
		/// </summary>
		Recursive = 0,

		/// <summary>
		/// Non-recursive traversing. All files and subdirectories under the current directory are traversed, but not their subdirectories.
		/// </summary>
		NonRecursive = 1,

		/// <summary>
		/// Match files only in a shallow mode. This method provides the <see cref="F:Rebex.IO.FileSetMatchMode.MatchFile"/> match mode only for files matching the search pattern for the current directory. Subdirectories of the current directory is provided with the <see cref="F:Rebex.IO.FileSetMatchMode.MatchDirectory"/> match mode in case they match the search pattern. Subdirectories of subdirectories of the current directory are provided with the <see cref="F:Rebex.IO.FileSetMatchMode.TraverseDirectory"/> match mode as they give a chance to search their subdirectories. Then the subdirectories of subdirectories are provided only with the <see cref="F:Rebex.IO.FileSetMatchMode.MatchDirectory"/> match mode when the search pattern is matched.
		/// </summary>
		MatchFilesShallow = 2,

		/// <summary>
		/// Match files only in a deep mode. This method provides the <see cref="F:Rebex.IO.FileSetMatchMode.MatchFile"/> match mode for files matching the search pattern in any subdirectory.
		/// </summary>
		MatchFilesDeep = 3,
	}
}
