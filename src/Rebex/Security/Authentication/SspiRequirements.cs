using System;

namespace Rebex.Security.Authentication
{
	/// <summary>
	/// Protection an SSPI context must give.
	/// </summary>
	[Flags]
	internal enum SspiRequirements
	{
		Integrity = 1,
		Confidentiality = 2,
	}
}
