namespace Rebex.IO
{
	/// <summary>
	/// Delete processing state.
	/// </summary>
	internal enum DeleteProgressState
	{
		/// <summary>
		/// File is currently being deleted.
		/// </summary>
		FileDeleting = 1,

		/// <summary>
		/// File was deleted.
		/// </summary>
		FileDeleted = 2,

		/// <summary>
		/// Directory tree is being processed.
		/// </summary>
		DirectoryProcessing = 3,

		/// <summary>
		/// Directory was deleted.
		/// </summary>
		DirectoryDeleted = 4,

		/// <summary>
		/// All data was deleted.
		/// </summary>
		DeleteCompleted = 5
	}
}
