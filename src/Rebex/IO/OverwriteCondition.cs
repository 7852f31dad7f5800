namespace Rebex.IO
{
	/// <summary>
	/// Specifies when to overwrite existing destinations by source files or folders.
	/// </summary>
	internal enum OverwriteCondition
	{
		/// <summary>
		/// Never overwrite existing destination files or folders.
		/// </summary>
		None = 0,

		/// <summary>
		/// Overwrite when the size or checksum of a source and a destination files differs.
		/// </summary>
		SizeDiffers = 1,

		/// <summary>
		/// Overwrite when a source file is newer than its destination file.
		/// </summary>
		Older = 2,

		/// <summary>
		/// Overwrite when the checksum (e.g. MD5) of a source and a destination files differs.
		/// </summary>
		ChecksumDiffers = 4
	}
}
