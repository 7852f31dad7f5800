using System;
using System.Collections.Generic;
using dalvino;

namespace Rebex.Net
{
	/// <summary>
	/// SSH algorithms and limits a server offers.
	/// </summary>
	public class SshParameters
	{
		private int minimumDiffieHellmanKeySize = 2048;

		/// <summary>Key-exchange algorithms in order of preference.</summary>
		internal string KeyExchangeAlgorithms { get; set; } =
			"mlkem768x25519-sha256,curve25519-sha256,curve25519-sha256@libssh.org," +
			"ecdh-sha2-nistp256,ecdh-sha2-nistp384,ecdh-sha2-nistp521,mlkem768nistp256-sha256,mlkem1024nistp384-sha384," +
			"ecdh-sha2-1.3.132.0.10,diffie-hellman-group-exchange-sha256,diffie-hellman-group16-sha512," +
			"diffie-hellman-group18-sha512,diffie-hellman-group14-sha256,diffie-hellman-group15-sha512," +
			"diffie-hellman-group17-sha512,diffie-hellman-group14-sha1,diffie-hellman-group-exchange-sha1," +
			"diffie-hellman-group1-sha1";

		/// <summary>Ciphers in order of preference.</summary>
		internal string[] EncryptionAlgorithms { get; set; } = { SshAlgorithmNames.Aes256Gcm, SshAlgorithmNames.Aes128Gcm, SshAlgorithmNames.ChaCha20Poly1305 };

		/// <summary>Compression methods in order of preference.</summary>
		internal string[] CompressionAlgorithms { get; set; } = { SshAlgorithmNames.CompressionNone, SshAlgorithmNames.CompressionZlib };

		/// <summary>
		/// Gets or sets the user authentication methods the server allows.
		/// </summary>
		public SshAuthenticationMethod AuthenticationMethods { get; set; } = SshAuthenticationMethod.Any | SshAuthenticationMethod.GssapiWithMic;

		/// <summary>
		/// Gets or sets the minimal group size (in bits) used in Diffie-Hellman group exchange.
		/// Accepted values are 1024 to 8192.
		/// </summary>
		public int MinimumDiffieHellmanKeySize
		{
			get { return minimumDiffieHellmanKeySize; }
			set
			{
				if (value < 1024 || value > GetMaximumDiffieHellmanKeySize())
					throw new ArgumentOutOfRangeException("value", value, "Invalid key size.");
				minimumDiffieHellmanKeySize = value;
			}
		}

		/// <summary>The maximal group size (in bits) used in group exchange.</summary>
		internal int GetMaximumDiffieHellmanKeySize()
		{
			return 8192;
		}

		/// <summary>
		/// The key-exchange names of the list; group exchange only when groups are available.
		/// </summary>
		internal string[] FilterKeyExchangeAlgorithms(string algorithms, bool groupExchangeAvailable)
		{
			var list = new List<string>();
			foreach (string name in algorithms.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
			{
				if (!groupExchangeAvailable && name.StartsWith("diffie-hellman-group-exchange-", StringComparison.Ordinal))
					continue;
				list.Add(name);
			}
			return list.ToArray();
		}

		// Host key algorithm names in order of preference, each with the key algorithms it needs.
		private static readonly (string Name, SshHostKeyAlgorithm Needs)[] HostKeyNames =
		{
			("ssh-ed25519", SshHostKeyAlgorithm.ED25519),
			("ecdsa-sha2-nistp256", SshHostKeyAlgorithm.ECDsaNistP256),
			("ecdsa-sha2-nistp384", SshHostKeyAlgorithm.ECDsaNistP384),
			("ecdsa-sha2-nistp521", SshHostKeyAlgorithm.ECDsaNistP521),
			("ecdsa-sha2-1.3.132.0.10", SshHostKeyAlgorithm.ECDsaSecp256k1),
			("rsa-sha2-512", SshHostKeyAlgorithm.RSA),
			("rsa-sha2-256", SshHostKeyAlgorithm.RSA),
			("ssh-rsa", SshHostKeyAlgorithm.RSA),
			("ssh-rsa-sha256@ssh.com", SshHostKeyAlgorithm.RSA),
			("ssh-rsa-sha384@ssh.com", SshHostKeyAlgorithm.RSA),
			("ssh-rsa-sha512@ssh.com", SshHostKeyAlgorithm.RSA),
			("ssh-dss", SshHostKeyAlgorithm.DSS),
			("ssh-ed25519-cert-v01@openssh.com", SshHostKeyAlgorithm.ED25519),
			("ecdsa-sha2-nistp256-cert-v01@openssh.com", SshHostKeyAlgorithm.ECDsaNistP256),
			("ecdsa-sha2-nistp384-cert-v01@openssh.com", SshHostKeyAlgorithm.ECDsaNistP384),
			("ecdsa-sha2-nistp521-cert-v01@openssh.com", SshHostKeyAlgorithm.ECDsaNistP521),
			("rsa-sha2-512-cert-v01@openssh.com", SshHostKeyAlgorithm.RSA),
			("rsa-sha2-256-cert-v01@openssh.com", SshHostKeyAlgorithm.RSA),
			("ssh-mldsa-44", SshHostKeyAlgorithm.MLDsa44),
			("ssh-mldsa44", SshHostKeyAlgorithm.MLDsa44),
			("mldsa-44", SshHostKeyAlgorithm.MLDsa44),
			("ssh-mldsa-65", SshHostKeyAlgorithm.MLDsa65),
			("ssh-mldsa65", SshHostKeyAlgorithm.MLDsa65),
			("mldsa-65", SshHostKeyAlgorithm.MLDsa65),
			("ssh-mldsa-87", SshHostKeyAlgorithm.MLDsa87),
			("ssh-mldsa87", SshHostKeyAlgorithm.MLDsa87),
			("mldsa-87", SshHostKeyAlgorithm.MLDsa87),
			("ssh-mldsa44-ed25519", SshHostKeyAlgorithm.MLDsa44 | SshHostKeyAlgorithm.ED25519),
			("ssh-mldsa87-p384", SshHostKeyAlgorithm.MLDsa87 | SshHostKeyAlgorithm.ECDsaNistP384),
		};

		private static readonly (string Name, SshHostKeyAlgorithm Needs)[] CertificateNames =
		{
			("x509v3-ecdsa-sha2-nistp256", SshHostKeyAlgorithm.ECDsaNistP256),
			("x509v3-ecdsa-sha2-nistp384", SshHostKeyAlgorithm.ECDsaNistP384),
			("x509v3-ecdsa-sha2-nistp521", SshHostKeyAlgorithm.ECDsaNistP521),
			("x509v3-rsa2048-sha256", SshHostKeyAlgorithm.RSA),
			("x509v3-sign-rsa-sha256@ssh.com", SshHostKeyAlgorithm.RSA),
			("x509v3-sign-rsa", SshHostKeyAlgorithm.RSA),
			("x509v3-sign-dss", SshHostKeyAlgorithm.DSS),
			("x509v3-mldsa-44", SshHostKeyAlgorithm.MLDsa44),
			("x509v3-mldsa-65", SshHostKeyAlgorithm.MLDsa65),
			("x509v3-mldsa-87", SshHostKeyAlgorithm.MLDsa87),
		};

		/// <summary>
		/// The host key algorithm names for the algorithms of the keys and of the X.509
		/// certificates held, in order of preference. x509v3-rsa2048-sha256 needs an RSA
		/// certificate of 2048 bits or more.
		/// </summary>
		internal List<string> GetHostKeyAlgorithms(SshHostKeyAlgorithm keys, SshHostKeyAlgorithm certificates, int rsaCertificateKeySize)
		{
			var list = new List<string>();
			foreach (var entry in HostKeyNames)
			{
				if ((keys & entry.Needs) == entry.Needs)
					list.Add(entry.Name);
			}
			foreach (var entry in CertificateNames)
			{
				if ((certificates & entry.Needs) != entry.Needs)
					continue;
				if (entry.Name == "x509v3-rsa2048-sha256" && rsaCertificateKeySize < 2048)
					continue;
				list.Add(entry.Name);
			}
			return list;
		}

		/// <summary>
		/// Creates a copy of this object.
		/// </summary>
		public SshParameters Clone()
		{
			return (SshParameters)MemberwiseClone();
		}
	}
}
