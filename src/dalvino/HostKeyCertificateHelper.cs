/*
 * Maps a certificate's key to one SSH host key algorithm, where None means no usable mapping.
 * IsSupported and HasAlgorithm both compare against that single mapping result.
 */
using Rebex.Net;
using Rebex.Security.Certificates;
using Rebex.Security.Cryptography;

namespace dalvino
{
	/// <summary>
	/// Which SSH host key algorithm a certificate's key can serve.
	/// </summary>
	internal static class HostKeyCertificateHelper
	{
		/// <summary>
		/// Whether the certificate's key serves as an x509v3 SSH host key.
		/// </summary>
		internal static bool IsSupported(Certificate certificate) => GetAlgorithm(certificate) != SshHostKeyAlgorithm.None;

		/// <summary>
		/// True only when the mapped algorithm equals the requested one, so passing None matches
		/// exactly the unsupported certificates.
		/// </summary>
		internal static bool HasAlgorithm(Certificate certificate, SshHostKeyAlgorithm algorithm) => GetAlgorithm(certificate) == algorithm;

		private static SshHostKeyAlgorithm GetAlgorithm(Certificate certificate)
		{
			// RSA and DSA keys are resolved by key type alone, before any curve lookup.
			switch (certificate.KeyAlgorithm)
			{
				case KeyAlgorithm.RSA:
					return SshHostKeyAlgorithm.RSA;
				case KeyAlgorithm.DSA:
					return SshHostKeyAlgorithm.DSS;
			}
			// All other keys are resolved by their curve OID, and any OID not listed here yields
			// None.
			switch (certificate.GetKeyCurveOid())
			{
				case "1.2.840.10045.3.1.7": return SshHostKeyAlgorithm.ECDsaNistP256;
				case "1.3.132.0.34": return SshHostKeyAlgorithm.ECDsaNistP384;
				case "1.3.132.0.35": return SshHostKeyAlgorithm.ECDsaNistP521;
				case "2.16.840.1.101.3.4.3.17": return SshHostKeyAlgorithm.MLDsa44;
				case "2.16.840.1.101.3.4.3.18": return SshHostKeyAlgorithm.MLDsa65;
				case "2.16.840.1.101.3.4.3.19": return SshHostKeyAlgorithm.MLDsa87;
				default: return SshHostKeyAlgorithm.None;
			}
		}
	}
}
