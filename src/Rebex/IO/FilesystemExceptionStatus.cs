using System.Reflection;

namespace Rebex.IO
{
	/// <summary>
	/// Provides known values of
	/// <see cref="FilesystemException.Status"/>
	/// and
	/// <see cref="SftpException.Status"/>
	/// properties.
	/// </summary>
	[Obfuscation(Exclude = true)]
	internal enum FilesystemExceptionStatus
	{
		/// <summary>
		/// The error is unspecified, only error message is set.
		/// </summary>
		Unspecified = 0,

		/// <summary>
		/// The file cannot be found.
		/// </summary>
		FileNotFound = 1,

		/// <summary>
		/// The directory cannot be found.
		/// </summary>
		PathNotFound = 2,

		/// <summary>
		/// The user does not have sufficient permissions to perform the requested operation.
		/// </summary>
		AccessDenied = 3,

		/// <summary>
		/// The requested operation failed due to a problem with the file handle.
		/// </summary>
		InvalidHandle = 4,

		/// <summary>
		/// Fault occured when changing a position in a file.
		/// </summary>
		SeekFault = 5,

		/// <summary>
		/// Fault occured when trying to write data into a file.
		/// </summary>
		WriteFault = 6,

		/// <summary>
		/// Fault occured when reading data from a file.
		/// </summary>
		ReadFault = 7,

		/// <summary>
		/// The file cannot be opened because it is in use by another user or job.
		/// </summary>
		SharingViolation = 8,

		/// <summary>
		/// The system cannot write to the file because the target disk is full.
		/// </summary>
		DiskFull = 9,

		/// <summary>
		/// The file already exists.
		/// </summary>
		AlreadyExists = 10,

		/// <summary>
		/// The file cannot be opened due to a general FTP error.
		/// </summary>
		OpenFailed = 11,

		/// <summary>
		/// The path is syntactically incorrect or invalid.
		/// </summary>
		InvalidPath = 12,

		/// <summary>
		/// The directory cannot be removed because it is not empty.
		/// </summary>
		DirectoryNotEmpty = 13,

		/// <summary>
		/// Operation cancelled by the user.
		/// </summary>
		OperationCanceled = 14,

		/// <summary>
		/// Custom SFTP status. Use <see cref="FilesystemException.Details"/> to get more information.
		/// </summary>
		CustomError = 15
	}
}
