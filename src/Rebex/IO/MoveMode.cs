namespace Rebex.IO
{
	/// <summary>
	/// Represents type of moving operation.
	/// </summary>
	internal enum MoveMode
	{
		/// <summary>
		/// The entire directory with all subdirectories and files is moved.
		/// </summary>
		All = 0,

		/// <summary>
		/// Only files are moved. Files are moved into target directory
		/// regardless original structure.
		/// </summary>
		FilesOnly = 1
	}
}
