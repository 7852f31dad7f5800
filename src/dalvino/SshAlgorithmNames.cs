/*
 * Holds the wire names of secure-shell algorithms for key exchange, host and certificate keys,
 * ciphers, compression and protocol extensions, and converts between them and other forms. Static
 * helpers turn an SshHostKeyAlgorithm value, including two OR-combined composite values, into its
 * host key name, and tell certificate names apart by their suffix. Other helpers turn ML-DSA and
 * composite signature names into dotted object identifiers, or read a key's CompositeLabel label to get its
 * composite name. No state is shared, so these methods can be called in any order.
 */
using System;

using Rebex.Net;
using Rebex.Security.Cryptography;

namespace dalvino
{
	static internal class SshAlgorithmNames
	{
		#region message numbers

		public const int MessageHeaderLength = 7;

		#endregion

		#region algorithm names

		// Kex algorithms
		public const string DiffieHellmanGroup1Sha1 = "diffie-hellman-group1-sha1";
		public const string DiffieHellmanGroup14Sha1 = "diffie-hellman-group14-sha1";
		public const string DiffieHellmanGroup14Sha256 = "diffie-hellman-group14-sha256";
		public const string DiffieHellmanGroup15Sha512 = "diffie-hellman-group15-sha512";
		public const string DiffieHellmanGroup16Sha512 = "diffie-hellman-group16-sha512";
		public const string DiffieHellmanGroup17Sha512 = "diffie-hellman-group17-sha512";
		public const string DiffieHellmanGroup18Sha512 = "diffie-hellman-group18-sha512";
		public const string DiffieHellmanGroupExchangeSha1 = "diffie-hellman-group-exchange-sha1";
		public const string DiffieHellmanGroupExchangeSha256 = "diffie-hellman-group-exchange-sha256";
		public const string EcdhNistP256 = "ecdh-sha2-nistp256";
		public const string EcdhNistP384 = "ecdh-sha2-nistp384";
		public const string EcdhNistP521 = "ecdh-sha2-nistp521";
		public const string EcdhSecp256k1 = "ecdh-sha2-1.3.132.0.10";
		public const string Curve25519Sha256Libssh = "curve25519-sha256@libssh.org";
		public const string Curve25519Sha256 = "curve25519-sha256";
		/// <summary>
		/// Hybrid key-exchange names pairing ML-KEM with a classical curve; only the names are held
		/// here.
		/// </summary>
		public const string MlKem768X25519Sha256 = "mlkem768x25519-sha256";
		public const string MlKem768NistP256Sha256 = "mlkem768nistp256-sha256";
		public const string MlKem1024NistP384Sha384 = "mlkem1024nistp384-sha384";

		// Public key algorithms
		public const string SshRsa = "ssh-rsa";
		public const string SshRsaCert = "ssh-rsa-cert-v01@openssh.com";
		public const string X509SignRsa = "x509v3-sign-rsa";
		/// <summary>
		/// Same value as SshRsa, so a comparison against either matches the same wire name, and the
		/// two can never both be case labels in one switch.
		/// </summary>
		public const string SshRsaSha1 = "ssh-rsa";
		public const string SshDss = "ssh-dss";
		public const string RsaSha256 = "rsa-sha2-256";
		public const string RsaSha512 = "rsa-sha2-512";
		public const string SshRsaSha256SshCom = "ssh-rsa-sha256@ssh.com";
		public const string SshRsaSha384SshCom = "ssh-rsa-sha384@ssh.com";
		public const string SshRsaSha512SshCom = "ssh-rsa-sha512@ssh.com";
		public const string SshEd25519 = "ssh-ed25519";
		public const string EcdsaNistP256 = "ecdsa-sha2-nistp256";
		public const string EcdsaNistP384 = "ecdsa-sha2-nistp384";
		public const string EcdsaNistP521 = "ecdsa-sha2-nistp521";
		public const string EcdsaSecp256k1 = "ecdsa-sha2-1.3.132.0.10";
		/// <summary>
		/// Every *Cert name below ends with this, which is what IsCertificateAlgorithm tests for.
		/// </summary>
		public const string CertificateSuffix = "-cert-v01@openssh.com";
		public const string RsaSha256Cert = "rsa-sha2-256-cert-v01@openssh.com";
		public const string RsaSha512Cert = "rsa-sha2-512-cert-v01@openssh.com";
		public const string EcdsaNistP256Cert = "ecdsa-sha2-nistp256-cert-v01@openssh.com";
		public const string EcdsaNistP384Cert = "ecdsa-sha2-nistp384-cert-v01@openssh.com";
		public const string EcdsaNistP521Cert = "ecdsa-sha2-nistp521-cert-v01@openssh.com";
		public const string SshEd25519Cert = "ssh-ed25519-cert-v01@openssh.com";
		public const string X509EcdsaNistP256 = "x509v3-ecdsa-sha2-nistp256";
		public const string X509EcdsaNistP384 = "x509v3-ecdsa-sha2-nistp384";
		public const string X509EcdsaNistP521 = "x509v3-ecdsa-sha2-nistp521";
		/// <summary>
		/// Every x509v3-* name here begins with this prefix.
		/// </summary>
		public const string X509Prefix = "x509v3-";
		public const string X509Rsa2048Sha256 = "x509v3-rsa2048-sha256";
		public const string X509SignRsaSha256SshCom = "x509v3-sign-rsa-sha256@ssh.com";
		/// <summary>
		/// Same value as X509SignRsa, an alias for the same wire name.
		/// </summary>
		public const string X509SignRsaAlias = "x509v3-sign-rsa";
		public const string X509SignDss = "x509v3-sign-dss";
		/// <summary>
		/// For each ML-DSA level, the hyphenated ssh-mldsa-NN name, the draft ssh-mldsaNN spelling
		/// and the bare mldsa-NN name all resolve to one identifier in GetSignatureAlgorithmOid.
		/// </summary>
		public const string SshMLDsa44 = "ssh-mldsa-44";
		public const string SshMLDsa65 = "ssh-mldsa-65";
		public const string SshMLDsa87 = "ssh-mldsa-87";
		public const string SshMLDsa44Draft = "ssh-mldsa44";
		public const string SshMLDsa65Draft = "ssh-mldsa65";
		public const string SshMLDsa87Draft = "ssh-mldsa87";
		public const string MLDsa44 = "mldsa-44";
		public const string MLDsa65 = "mldsa-65";
		public const string MLDsa87 = "mldsa-87";
		public const string X509MLDsa44 = "x509v3-mldsa-44";
		public const string X509MLDsa65 = "x509v3-mldsa-65";
		public const string X509MLDsa87 = "x509v3-mldsa-87";
		/// <summary>
		/// Composite names, produced by GetHostKeyAlgorithmName and GetCompositeKeyAlgorithmName
		/// and resolved by GetCompositeAlgorithmOid.
		/// </summary>
		public const string SshMLDsa44Ed25519 = "ssh-mldsa44-ed25519";
		public const string SshMLDsa87P384 = "ssh-mldsa87-p384";

		// Cipher algorithms
		public const string Aes256Gcm = "aes256-gcm@openssh.com";
		public const string Aes128Gcm = "aes128-gcm@openssh.com";
		public const string ChaCha20Poly1305 = "chacha20-poly1305@openssh.com";

		// Compression algorithms
		public const string CompressionZlib = "zlib";
		public const string CompressionNone = "none";

		// SSH extensions
		public const string ExtInfoClient = "ext-info-c";
		public const string ExtInfoServer = "ext-info-s";
		public const string KexStrictClient = "kex-strict-c-v00@openssh.com";
		public const string KexStrictServer = "kex-strict-s-v00@openssh.com";

		public static bool IsCertificateAlgorithm(string certificateAlgorithm)
		{
			return certificateAlgorithm.EndsWith(CertificateSuffix, System.StringComparison.Ordinal);
		}

		/// <summary>
		/// Gives each of the three ML-DSA levels a fixed identifier under any of its three
		/// spellings, e.g. "ssh-mldsa65" and "mldsa-65" both give the same string; any other name
		/// is passed on unchanged.
		/// </summary>
		public static string GetSignatureAlgorithmOid(string x509AlgorithmName)
		{
			switch (x509AlgorithmName)
			{
				case SshMLDsa44:
				case SshMLDsa44Draft:
				case MLDsa44:
					return "2.16.840.1.101.3.4.3.17";
				case SshMLDsa65:
				case SshMLDsa65Draft:
				case MLDsa65:
					return "2.16.840.1.101.3.4.3.18";
				case SshMLDsa87:
				case SshMLDsa87Draft:
				case MLDsa87:
					return "2.16.840.1.101.3.4.3.19";
				default:
					// Every name not listed above, including the composite names, is resolved by
					// AlgorithmOids.GetSignatureAlgorithmOid.
					return AlgorithmOids.GetSignatureAlgorithmOid(x509AlgorithmName);
			}
		}

		/// <summary>
		/// Only the two composite names are known; any other input, including a plain ML-DSA name,
		/// gives null, so callers must check for null.
		/// </summary>
		public static string GetCompositeAlgorithmOid(string algorithmName)
		{
			switch (algorithmName)
			{
				case SshMLDsa44Ed25519:
					return "1.3.6.1.5.5.7.6.39";
				case SshMLDsa87P384:
					return "1.3.6.1.5.5.7.6.49";
				default:
					return null;
			}
		}

		/// <summary>
		/// Matches only these two exact OR-combinations; a single flag such as MLDsa44 alone, or
		/// any other combination, gives false.
		/// </summary>
		public static bool IsCompositeAlgorithm(SshHostKeyAlgorithm algorithm)
		{
			return algorithm == (SshHostKeyAlgorithm.ED25519 | SshHostKeyAlgorithm.MLDsa44)
				|| algorithm == (SshHostKeyAlgorithm.ECDsaNistP384 | SshHostKeyAlgorithm.MLDsa87);
		}

		/// <summary>
		/// Compares the key's CompositeLabel label exactly and case-sensitively with two fixed labels; any
		/// other label gives null.
		/// </summary>
		internal static string GetCompositeKeyAlgorithmName(AsymmetricKeyAlgorithm key)
		{
			switch (key.CompositeLabel)
			{
				case "MLDSA44-Ed25519-SHA512":
					return SshMLDsa44Ed25519;
				case "MLDSA87-ECDSA-P384-SHA512":
					return SshMLDsa87P384;
				default:
					return null;
			}
		}

		/// <summary>
		/// Single enum values map to their plain names; a value not listed, such as an unlisted
		/// combination, gives null.
		/// </summary>
		public static string GetHostKeyAlgorithmName(SshHostKeyAlgorithm algorithm)
		{
			switch (algorithm)
			{
				case SshHostKeyAlgorithm.RSA:
					return SshRsa;
				case SshHostKeyAlgorithm.DSS:
					return SshDss;
				case SshHostKeyAlgorithm.ED25519:
					return SshEd25519;
				case SshHostKeyAlgorithm.ECDsaNistP256:
					return EcdsaNistP256;
				case SshHostKeyAlgorithm.ECDsaNistP384:
					return EcdsaNistP384;
				case SshHostKeyAlgorithm.ECDsaNistP521:
					return EcdsaNistP521;
				case SshHostKeyAlgorithm.ECDsaSecp256k1:
					return EcdsaSecp256k1;
				case SshHostKeyAlgorithm.MLDsa44:
					return SshMLDsa44;
				case SshHostKeyAlgorithm.MLDsa65:
					return SshMLDsa65;
				case SshHostKeyAlgorithm.MLDsa87:
					return SshMLDsa87;
				// Combined flag values are distinct from the single values, so these cases give
				// the composite names, mirroring IsCompositeAlgorithm.
				case SshHostKeyAlgorithm.ED25519 | SshHostKeyAlgorithm.MLDsa44:
					return SshMLDsa44Ed25519;
				case SshHostKeyAlgorithm.ECDsaNistP384 | SshHostKeyAlgorithm.MLDsa87:
					return SshMLDsa87P384;
				default:
					return null;
			}
		}

		#endregion
	}
}
