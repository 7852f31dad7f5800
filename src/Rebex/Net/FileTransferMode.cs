using System.ComponentModel;

namespace Rebex.Net
{
	/// <summary>
	/// Specifies type of file transfer.
	/// </summary>
	internal enum FileTransferMode
	{
		/// <summary>
		/// Use plain FTP data transfer.
		/// </summary>
		[Description("FTP")]
		Ftp = 1,

		/// <summary>
		/// Use FTP over SSL data transfer.
		/// </summary>
		[Description("FTP/SSL implicit")]
		FtpSslImplicit = 2,

		/// <summary>
		/// Use FTP over SSL data transfer.
		/// </summary>
		[Description("FTP/SSL explicit")]
		FtpSslExplicit = 3,

		/// <summary>
		/// Use SFTP data transfer.
		/// </summary>
		[Description("SFTP")]
		Sftp = 4
	}
}
