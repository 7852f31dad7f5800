namespace Rebex.Security.Certificates
{
	/// <summary>
	/// A certificate authority's name, as a TLS certificate request lists it.
	/// </summary>
	public class DistinguishedName
	{
	}
}
