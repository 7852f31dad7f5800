namespace Rebex.IO
{
	/// <summary>
	/// Download or upload state.
	/// </summary>
	internal enum TransferProgressState
	{
		/// <summary>
		/// Directory tree is being processed.
		/// </summary>
		DirectoryProcessing = 1,

		/// <summary>
		/// File is currently being transfered.
		/// </summary>
		FileTransferring = 2,

		/// <summary>
		/// File was transfered.
		/// </summary>
		FileTransferred = 3,

		/// <summary>
		/// Data block was processed.
		/// </summary>
		DataBlockProcessed = 4,

		/// <summary>
		/// All data was transfered.
		/// </summary>
		TransferCompleted = 5
	}
}
