using System;

namespace Rebex.IO
{
	/// <summary>
	/// Tells which values a <see cref="FilesystemItem"/> carries.
	/// </summary>
	[Flags]
	internal enum FilesystemItemFields
	{
		None = 0,
		Attributes = 2,
		Length = 8,
		Created = 16,
		Modified = 32,
		Accessed = 64,
	}
}
