using System;

namespace Rebex.IO
{
	/// <summary>
	/// Specifies type of action performed when a problem occurs during download or upload.
	/// </summary>
	/// <remarks>
	/// Warning: Settings <see cref="Skip"/> and <see cref="Fail"/> together is invalid and will throw an <see cref="ArgumentException"/> when executing a download or upload.
	/// </remarks>
	internal enum TransferProblemReaction
	{
		/// <summary>
		/// Cancel file transfer operation.
		/// </summary>
		Cancel = 1,

		/// <summary>
		/// Fail this file transfer.
		/// </summary>
		Fail = 2,

		/// <summary>
		/// Skip problematic file or directory and proceed to another one.
		/// </summary>
		Skip = 4,

		/// <summary>
		/// Retry file transfer.
		/// </summary>
		Retry = 8,

		/// <summary>
		/// Overwrite.
		/// </summary>
		Overwrite = 16,

		/// <summary>
		/// Rename.
		/// </summary>
		Rename = 32,

		/// <summary>
		/// Continue transfer.
		/// </summary>
		Resume = 64,

		/// <summary>
		/// Follow the link regardless it points to a file or a directory.
		/// Do not transfer the link itself, but only the content it points to.
		/// </summary>
		FollowLink = 128,
	}
}
