/*
 * The error a file system reports to the protocols: a status they map to their own codes, the
 * native error code of the operating system when known, and the cause as the inner exception.
 */
using System;
using System.IO;

namespace Rebex.IO
{
	internal class FilesystemException : Exception
	{
		private readonly FilesystemExceptionStatus status;
		private readonly int nativeErrorCode;

		public FilesystemException(FilesystemExceptionStatus status)
			: this(status, 0, null)
		{
		}

		public FilesystemException(FilesystemExceptionStatus status, int nativeErrorCode, Exception innerException)
			: base(GetMessage(status), innerException)
		{
			this.status = status;
			this.nativeErrorCode = nativeErrorCode;
		}

		public FilesystemExceptionStatus Status
		{
			get { return status; }
		}

		public int NativeErrorCode
		{
			get { return nativeErrorCode; }
		}

		/// <summary>
		/// Turns an exception of the framework's file API into a FilesystemException; one that
		/// already is one passes through.
		/// </summary>
		internal static FilesystemException From(Exception error)
		{
			FilesystemException fe = error as FilesystemException;
			if (fe != null)
				return fe;

			FilesystemExceptionStatus status;
			if (error is FileNotFoundException)
				status = FilesystemExceptionStatus.FileNotFound;
			else if (error is DirectoryNotFoundException)
				status = FilesystemExceptionStatus.PathNotFound;
			else if (error is UnauthorizedAccessException)
				status = FilesystemExceptionStatus.AccessDenied;
			else if (error is PathTooLongException || error is ArgumentException || error is NotSupportedException)
				status = FilesystemExceptionStatus.InvalidPath;
			else
				status = FilesystemExceptionStatus.Unspecified;

			return new FilesystemException(status, error.HResult, error);
		}

		private static string GetMessage(FilesystemExceptionStatus status)
		{
			switch (status)
			{
				case FilesystemExceptionStatus.FileNotFound: return "File not found.";
				case FilesystemExceptionStatus.PathNotFound: return "Path not found.";
				case FilesystemExceptionStatus.AccessDenied: return "Access denied.";
				case FilesystemExceptionStatus.InvalidHandle: return "Invalid handle.";
				case FilesystemExceptionStatus.SharingViolation: return "The file is in use.";
				case FilesystemExceptionStatus.DiskFull: return "Not enough space.";
				case FilesystemExceptionStatus.AlreadyExists: return "Already exists.";
				case FilesystemExceptionStatus.InvalidPath: return "Invalid path.";
				case FilesystemExceptionStatus.DirectoryNotEmpty: return "Directory not empty.";
				case FilesystemExceptionStatus.OperationCanceled: return "Operation canceled.";
				default: return "Filesystem error.";
			}
		}
	}
}
