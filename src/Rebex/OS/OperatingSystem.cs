using System.Runtime.InteropServices;

namespace Rebex.OS
{
	/// <summary>
	/// The operating system the server runs on.
	/// </summary>
	internal sealed class OperatingSystem
	{
		private static readonly OperatingSystem instance = new OperatingSystem();

		private OperatingSystem()
		{
		}

		public static OperatingSystem GetInstance()
		{
			return instance;
		}

		/// <summary>Human-readable name and version, e.g. "Linux 6.8.0-45-generic #45-Ubuntu ...".</summary>
		public string GetVersionHR()
		{
			return RuntimeInformation.OSDescription;
		}
	}
}
