namespace Rebex.Net.Servers
{
	/// <summary>
	/// A path of a user's virtual file system: canonical, and as it was given.
	/// </summary>
	internal class PathInfo
	{
		private readonly string path;
		private readonly string fullPath;

		public PathInfo(string path, string fullPath)
		{
			this.path = path;
			this.fullPath = fullPath;
		}

		/// <summary>
		/// The canonical virtual path, such as "/dir/file.txt".
		/// </summary>
		public string Path { get { return path; } }

		/// <summary>
		/// The path as the caller gave it.
		/// </summary>
		public string FullPath { get { return fullPath; } }
	}
}
