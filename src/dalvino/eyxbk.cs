/*
 * The file system of a user without a root: it holds nothing, so every item is missing and every
 * change is refused.
 */
using Rebex.IO;

namespace dalvino
{
	internal class eyxbk : kdtwp
	{
		private static readonly yazyk features = new yazyk(false);

		private static FilesystemException Denied()
		{
			return new FilesystemException(FilesystemExceptionStatus.AccessDenied);
		}

		public pbwiq OpenDirectory(string path, string pattern) { throw new FilesystemException(FilesystemExceptionStatus.PathNotFound); }
		public pvcya OpenFile(string path, haxgx mode, rmgth access) { throw Denied(); }
		public rvvfo OpenFileAsync(string path, haxgx mode, rmgth access) { throw Denied(); }
		public void DeleteFile(string path) { throw Denied(); }
		public void CreateDirectory(string path) { throw Denied(); }
		public void RemoveDirectory(string path) { throw Denied(); }
		public vhaib GetItemInfo(string path) { return null; }
		public void SetItemInfo(string path, vhaib info) { throw Denied(); }
		public void MoveFile(string source, string target) { throw Denied(); }
		public void CopyFile(string source, string target) { throw Denied(); }
		public yazyk GetFeatures() { return features; }
	}
}
