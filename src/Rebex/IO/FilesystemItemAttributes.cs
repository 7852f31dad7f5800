using System;

namespace Rebex.IO
{
	/// <summary>
	/// Attributes of a file system item (same bits as System.IO.FileAttributes).
	/// </summary>
	[Flags]
	internal enum FilesystemItemAttributes
	{
		None = 0,
		ReadOnly = 1,
		Hidden = 2,
	}
}
