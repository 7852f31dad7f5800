using System.Threading.Tasks;
using Rebex.IO;

namespace Rebex.Net.Servers
{
	/// <summary>
	/// An open item of the asynchronous file system contract.
	/// </summary>
	internal interface IAsyncFileServerHandle
	{
		/// <summary>
		/// closeRequested is false when the handle is closed because its session ends.
		/// </summary>
		Task CloseAsync(bool closeRequested);
		void SetItemInfo(FilesystemItem item);
	}
}
