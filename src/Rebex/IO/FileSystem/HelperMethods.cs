using System.IO;

namespace Rebex.IO.FileSystem
{
	internal static class HelperMethods
	{
		/// <summary>
		/// True when a directory or a file exists at the path.
		/// </summary>
		public static bool PathExists(string path)
		{
			return Directory.Exists(path) || File.Exists(path);
		}
	}
}
