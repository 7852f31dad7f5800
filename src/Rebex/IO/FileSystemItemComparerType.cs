namespace Rebex.IO
{
	/// <summary>
	/// Sorting criterion.
	/// </summary>
	internal enum FileSystemItemComparerType
	{
		/// <summary>
		/// Compares full file or directory names.
		/// </summary>
		Name = 0,

		/// <summary>
		/// Compares file sizes.
		/// </summary>
		Length = 1,

		/// <summary>
		/// Compares creation times.
		/// </summary>
		CreationTime = 2,

		/// <summary>
		/// Compares last write times.
		/// </summary>
		LastWriteTime = 3,

		/// <summary>
		/// Compares last access times.
		/// </summary>
		LastAccessTime = 4,

		/// <summary>
		/// Compares file types ranged as follows:
		/// <see cref="F:Rebex.IO.ItemType.Device"/>, <see cref="F:Rebex.IO.ItemType.Directory"/>, <see cref="F:Rebex.IO.ItemType.File"/>, <see cref="F:Rebex.IO.ItemType.Offline"/>.
		/// </summary>
		FileType = 5
	}
}
