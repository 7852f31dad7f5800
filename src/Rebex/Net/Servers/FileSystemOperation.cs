using System;

namespace Rebex.Net.Servers
{
	/// <summary>
	/// File system operations requested on a path.
	/// </summary>
	[Flags]
	public enum FileSystemOperation
	{
		/// <summary>Reading a file.</summary>
		Read = 1,
		/// <summary>Writing to a file.</summary>
		Write = 2,
		/// <summary>Creating a file or a directory.</summary>
		Create = 4,
		/// <summary>Deleting a file or a directory.</summary>
		Delete = 8,
		/// <summary>Listing a directory.</summary>
		List = 16,
	}
}
