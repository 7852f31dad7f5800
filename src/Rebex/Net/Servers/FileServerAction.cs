namespace Rebex.Net.Servers
{
	/// <summary>
	/// The file system action that asks for an access authorization.
	/// </summary>
	public enum FileServerAction
	{
		/// <summary>Opening a directory.</summary>
		OpenDirectory,
		/// <summary>Opening a file.</summary>
		OpenFile,
		/// <summary>Creating a directory.</summary>
		CreateDirectory,
		/// <summary>Deleting a directory.</summary>
		DeleteDirectory,
		/// <summary>Deleting a file.</summary>
		DeleteFile,
		/// <summary>Getting information about an item.</summary>
		GetItemInfo,
		/// <summary>Setting information of an item.</summary>
		SetItemInfo,
	}
}
