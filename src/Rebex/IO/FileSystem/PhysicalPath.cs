/*
 * Splits a provider path at its first colon into the disk prefix and the path after it.
 */
using System;

namespace Rebex.IO.FileSystem
{
	/// <summary>
	/// A path of a provider written as "prefix:path".
	/// </summary>
	internal class PhysicalPath
	{
		private readonly string prefix;
		private readonly string path;

		public PhysicalPath(string fullPath)
		{
			if (fullPath == null)
				throw new ArgumentNullException("fullPath");
			// "fsp1:/a:b" gives prefix "fsp1" and path "/a:b"; with no colon the prefix is empty.
			int colon = fullPath.IndexOf(':');
			prefix = colon < 0 ? string.Empty : fullPath.Substring(0, colon);
			path = colon < 0 ? fullPath : fullPath.Substring(colon + 1);
		}

		public string Prefix { get { return prefix; } }

		public string Path { get { return path; } }
	}
}
