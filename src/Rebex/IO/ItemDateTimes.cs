using System;

namespace Rebex.IO
{
	/// <summary>
	/// Flags that mark file or directory datetime values (creation time, last access time, write time).
	/// </summary>
	[Flags]
	internal enum ItemDateTimes
	{
		/// <summary>
		/// No datetime value.
		/// </summary>
		None = 0,

		/// <summary>
		/// Creation time.
		/// </summary>
		CreationTime = 1,

		/// <summary>
		/// Write time.
		/// </summary>
		LastWriteTime = 2,

		/// <summary>
		/// Last access time.
		/// </summary>
		LastAccessTime = 4,

		/// <summary>
		/// All times.
		/// </summary>
		All = CreationTime + LastWriteTime + LastAccessTime,
	}
}
