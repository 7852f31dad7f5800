namespace Rebex.IO
{
	/// <summary>
	/// Specifies what to do when transfering (uploading or downloading) file that already exists.
	/// </summary>
	internal enum ActionOnExistingFiles
	{
		/// <summary>
		/// Stop transfer and throw appropriate exception.
		/// </summary>
		ThrowException = 0,

		/// <summary>
		/// Skip existing file.
		/// </summary>
		SkipAll = 1,

		/// <summary>
		/// Overwrite.
		/// </summary>
		OverwriteAll = 2,

		/// <summary>
		/// Overwrite older files. Overwrite request for a newer file throws an appropriate exception.
		/// </summary>
		OverwriteOlder = 3,

		/// <summary>
		/// Overwrite existing file only if the size differs.
		/// </summary>
		OverwriteDifferentSize = 4,

		/// <summary>
		/// Continue transfer of interrupted file.
		/// </summary>
		/// <remarks>
		/// When downloading, the transfer will be resumed only if the downloaded file is smaller than on the server.
		/// Otherwise it will throw a <see cref="System.IO.IOException"/>.
		/// When uploading, the transfer will be resumed only if the uploaded file is smaller than on the destination.
		/// Otherwise it will throw a <see cref="System.IO.IOException"/>.
		/// </remarks>
		ResumeIfPossible = 5,

		/// <summary>
		/// Creates file under a new name created by adding a suffix to file name (before ext.) until it get unique;
		/// if it is the folder, the suffix is simply added to the end of the folder name.
		/// </summary>
		Rename = 6,

		/// <summary>
		/// Overwrite existing file only if the size or checksum differs.
		/// </summary>
		OverwriteDifferentChecksum = 7
	}
}
