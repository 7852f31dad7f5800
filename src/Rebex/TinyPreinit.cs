namespace Rebex
{
	/// <summary>
	/// Start-up settings read by the server before anything else.
	/// </summary>
	internal static class TinyPreinit
	{
		/// <summary>
		/// Called first by the FileServer constructor; there is nothing to prepare.
		/// </summary>
		public static void PreinitVersion()
		{
		}

		/// <summary>
		/// The in-memory file system is used only when the settings ask for it.
		/// </summary>
		public static bool RequiresVolatileFileSystem
		{
			get { return false; }
		}
	}
}
