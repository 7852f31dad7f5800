/*
 * Declares an internal flags enum that has no named members.
 */
using System;

namespace Rebex.Net
{
	[Flags]
	internal enum SshOptions
	{
	}
}
