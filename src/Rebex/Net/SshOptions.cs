using System;

namespace Rebex.Net
{
	/// <summary>
	/// Named by SshLibrary.cs contracts only; bits are cast onto it.
	/// </summary>
	[Flags]
	internal enum SshOptions
	{
	}
}
