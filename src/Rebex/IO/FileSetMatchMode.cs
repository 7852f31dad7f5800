namespace Rebex.IO
{
	/// <summary>
	/// Item currently being traversed.
	/// </summary>
	internal enum FileSetMatchMode
	{
		/// <summary>
		/// Currently traversed item is a file that matches a search pattern.
		/// </summary>
		MatchFile = 1,

		/// <summary>
		/// Currently traversed item is a directory that matches a search pattern.
		/// </summary>
		MatchDirectory = 2,

		/// <summary>
		/// Currently traversed item is a directory that does not match a search pattern.
		/// </summary>
		TraverseDirectory = 3,
	}
}
