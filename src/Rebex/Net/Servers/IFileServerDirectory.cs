using Rebex.IO;

namespace Rebex.Net.Servers
{
	/// <summary>
	/// An open directory listing.
	/// </summary>
	internal interface IFileServerDirectory : IFileServerHandle
	{
		/// <summary>
		/// Returns the next item, or null at the end of the list.
		/// </summary>
		FilesystemItem Read();
	}
}
