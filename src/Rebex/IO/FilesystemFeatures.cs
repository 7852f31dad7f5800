/*
 * What a file system offers to the protocols: how a client path is resolved against a directory
 * of the virtual tree, and whether its files can be flushed to storage.
 */
using System;
using System.Collections.Generic;

namespace Rebex.IO
{
	internal class FilesystemFeatures
	{
		private readonly bool supportsFlush;

		public FilesystemFeatures(bool supportsFlush)
		{
			this.supportsFlush = supportsFlush;
		}

		public bool SupportsFlush
		{
			get { return supportsFlush; }
		}

		/// <summary>
		/// Resolves path against basePath into an absolute virtual path with '.' and '..' applied;
		/// '..' stops at the root, so "/../a" is "/a".
		/// </summary>
		public string CombinePath(string basePath, string path)
		{
			if (path == null)
				throw new ArgumentNullException("path");
			if (path.IndexOf('\0') >= 0)
				throw new ArgumentException("Invalid path.", "path");

			if (!path.StartsWith("/", StringComparison.Ordinal))
				path = (basePath ?? "/") + "/" + path;

			List<string> parts = new List<string>();
			foreach (string part in path.Split('/'))
			{
				if (part.Length == 0 || part == ".")
					continue;
				if (part == "..")
				{
					if (parts.Count > 0)
						parts.RemoveAt(parts.Count - 1);
					continue;
				}
				parts.Add(part);
			}
			return "/" + string.Join("/", parts);
		}
	}
}
