namespace Rebex.IO
{
	/// <summary>
	/// Specifies the type of a link returned by <see cref="M:Rebex.IO.FileSystemInfo.GetLinkInfo(Rebex.IO.FileSystemInfo)"/>.
	/// </summary>
	internal enum LinkType
	{
		/// <summary>Symbolic link.</summary>
		Symbolic = 0,

		/// <summary>Hard link.</summary>
		Hard = 1,
	}
}
