using System;

namespace Rebex.Security.Certificates
{
	/// <summary>
	/// A certificate could not be read or used.
	/// </summary>
	public class CertificateException : Exception
	{
		public CertificateException(string message, Exception inner = null) : base(message, inner)
		{
		}
	}
}
