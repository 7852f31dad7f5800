using System.Formats.Asn1;
using System.Security.Cryptography.X509Certificates;
using Rebex.Security.Cryptography;

namespace dalvino
{
	/// <summary>
	/// Object identifiers of SSH signature names and of key parameters.
	/// </summary>
	internal static class AlgorithmOids
	{
		/// <summary>
		/// The signature algorithm OID of an SSH or x509v3 signature name; null when unknown.
		/// </summary>
		internal static string GetSignatureAlgorithmOid(string name)
		{
			if (name.StartsWith(SshAlgorithmNames.X509Prefix, System.StringComparison.Ordinal))
			{
				// An x509v3 name signs as the plain name after its prefix.
				return SshAlgorithmNames.GetSignatureAlgorithmOid(name.Substring(SshAlgorithmNames.X509Prefix.Length));
			}
			switch (name)
			{
				case "ssh-rsa":
				case "sign-rsa":
					return "1.2.840.113549.1.1.5";
				case "rsa-sha2-256":
				case "ssh-rsa-sha256@ssh.com":
				case "rsa2048-sha256":
				case "sign-rsa-sha256@ssh.com":
					return "1.2.840.113549.1.1.11";
				case "ssh-rsa-sha384@ssh.com":
					return "1.2.840.113549.1.1.12";
				case "rsa-sha2-512":
				case "ssh-rsa-sha512@ssh.com":
					return "1.2.840.113549.1.1.13";
				case "ssh-dss":
				case "sign-dss":
					return "1.2.840.10040.4.3";
				case "ecdsa-sha2-nistp256":
				case "ecdsa-sha2-1.3.132.0.10":
					return "1.2.840.10045.4.3.2";
				case "ecdsa-sha2-nistp384":
					return "1.2.840.10045.4.3.3";
				case "ecdsa-sha2-nistp521":
					return "1.2.840.10045.4.3.4";
				case "ssh-ed25519":
					return AsymmetricKeyAlgorithm.Ed25519Oid;
				default:
					return SshAlgorithmNames.GetCompositeAlgorithmOid(name);
			}
		}

		/// <summary>
		/// The parameter set of an algorithm identifier: the curve OID held in the parameters, or
		/// the ML-DSA OID itself; null otherwise.
		/// </summary>
		internal static string GetParameterSetOid(PublicKey key)
		{
			byte[] parameters = key.EncodedParameters?.RawData;
			if (parameters != null && parameters.Length > 0 && parameters[0] == 0x06)
			{
				return new AsnReader(parameters, AsnEncodingRules.DER).ReadObjectIdentifier();
			}
			return AsymmetricKeyAlgorithm.GetMLDsaAlgorithm(key.Oid.Value) != null ? key.Oid.Value : null;
		}
	}
}
