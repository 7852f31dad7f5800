namespace Rebex.Security.Authentication
{
	/// <summary>
	/// Byte order of SSPI data.
	/// </summary>
	internal enum SspiDataRepresentation
	{
		Native = 0x10,
	}
}
