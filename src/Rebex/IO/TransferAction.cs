namespace Rebex.IO
{
	/// <summary>
	/// Represents type of file transfer action.
	/// </summary>
	internal enum TransferAction
	{
		/// <summary>
		/// Upload.
		/// </summary>
		Uploading = 1,

		/// <summary>
		/// Download.
		/// </summary>
		Downloading = 2,

		/// <summary>
		/// Delete file.
		/// </summary>
		Deleting = 3,

		/// <summary>
		/// Directory listing.
		/// </summary>
		Listing = 4,
	}
}
