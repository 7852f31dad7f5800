namespace Rebex.IO
{
	/// <summary>
	/// Specifies how to proceed upon file transfer.
	/// </summary>
	internal enum TransferMethod
	{
		/// <summary>
		/// Simple file copy.
		/// </summary>
		Copy = 0,

		/// <summary>
		/// Move (rename).
		/// </summary>
		Move = 1,
	}
}
