namespace Rebex.IO
{
	/// <summary>
	/// Specifies what to do when recoursive operation working with files
	/// and directories comes upon a link (symbolic or hard) encountered
	/// while traversing data structure.
	/// </summary>
	internal enum LinkProcessingMode
	{
		/// <summary>
		/// The operation continues as if the link they refer to was
		/// a normal file or directory.
		/// </summary>
		FollowLinks = 0,

		/// <summary>
		/// Links are ignored and data traversal continues with the
		/// next item that is not a link.
		/// </summary>
		SkipLinks = 1,

		/// <summary>
		/// <see cref="LinkException"/> is thrown.
		/// </summary>
		ThrowExceptionOnLinks = 2,
	}
}
