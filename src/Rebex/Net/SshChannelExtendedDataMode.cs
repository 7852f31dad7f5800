/*
 * Declares an internal enum with no named members, so zero is its default.
 */
namespace Rebex.Net
{
	internal enum SshChannelExtendedDataMode
	{
	}
}
