namespace Rebex.IO
{
	/// <summary>
	/// The type of a file system item.
	/// </summary>
	internal enum ItemType
	{
		/// <summary>
		/// The item is a file.
		/// </summary>
		File = 0,

		/// <summary>
		/// The item is a directory.
		/// </summary>
		Directory = 1,

		/// <summary>
		/// The item is a device (e.g. a CD-ROM drive in Windows).
		/// </summary>
		Device = 2,

		/// <summary>
		/// The item is a virtual item in a virtual file system.
		/// </summary>
		Offline = 3,
	}
}
