using System;
using System.Formats.Asn1;
using System.IO;
using System.Numerics;
using System.Security.Cryptography;
using System.Text;
using dalvino;
using Rebex.Security.Certificates;
using Rebex.Security.Cryptography;

namespace Rebex.Net
{
	/// <summary>
	/// A private key that serves as an SSH host key: a key file, or a certificate chain whose leaf
	/// certificate has a private key (x509v3-* host key algorithms).
	/// </summary>
	public class SshPrivateKey
	{
		private readonly AsymmetricKeyAlgorithm key;
		private readonly CertificateChain chain;
		private readonly byte[] openSshCertificate;

		/// <summary>
		/// Loads an unencrypted private key file as ssh-keygen writes it: OpenSSH format, PKCS#1,
		/// OpenSSL DSA, SEC 1 or PKCS#8 PEM (RSA, DSA, ECDSA, Ed25519, and PKCS#8 ML-DSA and
		/// composite ML-DSA keys).
		/// An OpenSSH host certificate in path + "-cert.pub" comes with the key.
		/// </summary>
		public SshPrivateKey(string path)
		{
			string text = File.ReadAllText(path);
			PemFields pem = PemEncoding.Find(text);
			byte[] data = Convert.FromBase64String(text[pem.Base64Data]);
			switch (text[pem.Label])
			{
				case "OPENSSH PRIVATE KEY":
					key = LoadOpenSsh(data);
					break;
				case "RSA PRIVATE KEY":
					var rsa = RSA.Create();
					rsa.ImportRSAPrivateKey(data, out _);
					key = new AsymmetricKeyAlgorithm { Rsa = rsa, Oid = AsymmetricKeyAlgorithm.RsaOid };
					break;
				case "DSA PRIVATE KEY":
					// version, p, q, g, y, x
					AsnReader dsa = new AsnReader(data, AsnEncodingRules.DER).ReadSequence();
					dsa.ReadInteger();
					byte[] Integer() => dsa.ReadIntegerBytes().ToArray();
					key = AsymmetricKeyAlgorithm.FromDsa(Integer(), Integer(), Integer(), Integer(), Integer());
					break;
				case "EC PRIVATE KEY":
					key = AsymmetricKeyAlgorithm.FromEcPrivateKey(data);
					break;
				case "PRIVATE KEY":
					key = AsymmetricKeyAlgorithm.FromPkcs8(data);
					break;
				default:
					throw new NotSupportedException("Unsupported key file (" + text[pem.Label] + ").");
			}
			int index = Array.IndexOf(SshPublicKey.Oids, key.Oid);
			if (index < 0)
			{
				throw new NotSupportedException("Unsupported key algorithm.");
			}
			KeyAlgorithm = SshPublicKey.Algorithms[index];
			KeyAlgorithmId = SshPublicKey.Names[index];
			// An OpenSSH certificate that ssh-keygen -s wrote beside the key is served with it.
			string certificatePath = path + "-cert.pub";
			if (File.Exists(certificatePath))
			{
				string[] fields = File.ReadAllText(certificatePath).Split(' ');
				KeyAlgorithmId = fields[0];
				openSshCertificate = Convert.FromBase64String(fields[1]);
			}
		}

		/// <summary>
		/// A host key held by a certificate chain; its leaf certificate's private key signs.
		/// </summary>
		public SshPrivateKey(CertificateChain chain)
		{
			this.chain = chain ?? throw new ArgumentNullException(nameof(chain));
			Certificate leaf = chain.LeafCertificate ?? throw new ArgumentException("CertificateChain lacks the leaf certificate.", nameof(chain));
			int index = Array.IndexOf(SshPublicKey.Oids, leaf.GetKeyCurveOid() ?? leaf.GetPublicKey().Oid.Value);
			if (index >= 0)
			{
				KeyAlgorithm = SshPublicKey.Algorithms[index];
				// x509v3-sign-rsa and x509v3-sign-dss; x509v3-ecdsa-sha2-* and x509v3-mldsa-* otherwise.
				string name = SshPublicKey.Names[index];
				KeyAlgorithmId = SshAlgorithmNames.X509Prefix + (index < 2 ? "sign-" + name.Substring(4) : name.Replace("ssh-", ""));
			}
		}

		public Certificate Certificate => chain?.LeafCertificate;

		public SshHostKeyAlgorithm KeyAlgorithm { get; }

		/// <summary>
		/// The key's SSH algorithm name, e.g. ssh-rsa, ssh-ed25519 or x509v3-sign-rsa.
		/// </summary>
		public string KeyAlgorithmId { get; }

		/// <summary>
		/// Whether the key carries an OpenSSH certificate.
		/// </summary>
		internal bool HasOpenSshCertificate => openSshCertificate != null;

		public CertificateChain GetCertificateChain() => chain;

		private AsymmetricKeyAlgorithm Key => key ?? chain.LeafCertificate.Key;

		/// <summary>
		/// The public key blob (K_S) under a host key algorithm name.
		/// </summary>
		internal byte[] GetPublicKey(string algorithm) => HasOpenSshCertificate && SshAlgorithmNames.IsCertificateAlgorithm(algorithm) ? (byte[])openSshCertificate.Clone() : SshPublicKey.GetBlob(Key, chain, algorithm);

		/// <summary>
		/// Signs data under a host key algorithm name: the SSH signature blob, or with
		/// signatureOnly just the signature inside it.
		/// </summary>
		internal byte[] Sign(byte[] data, string algorithm, bool signatureOnly)
		{
			// A certificate algorithm signs as the plain one, e.g. rsa-sha2-512-cert-v01@openssh.com as rsa-sha2-512.
			if (SshAlgorithmNames.IsCertificateAlgorithm(algorithm))
			{
				algorithm = algorithm.Substring(0, algorithm.Length - SshAlgorithmNames.CertificateSuffix.Length);
			}
			byte[] signature = SshPublicKey.Sign(Key, data, algorithm);
			return signatureOnly ? signature : SshPublicKey.Strings(Encoding.ASCII.GetBytes(algorithm), signature);
		}

		/// <summary>
		/// Reads the openssh-key-v1 format (PROTOCOL.key) without encryption.
		/// </summary>
		private static AsymmetricKeyAlgorithm LoadOpenSsh(byte[] data)
		{
			byte[] magic = Encoding.ASCII.GetBytes("openssh-key-v1\0");
			if (!data.AsSpan().StartsWith(magic))
			{
				throw new FormatException("Invalid OpenSSH private key.");
			}
			int pos = magic.Length;
			string cipher = Encoding.ASCII.GetString(SshPublicKey.ReadString(data, ref pos));
			if (cipher != "none")
			{
				throw new NotSupportedException("Encrypted private keys are not supported.");
			}
			SshPublicKey.ReadString(data, ref pos);
			SshPublicKey.ReadString(data, ref pos);
			SshPublicKey.ReadUInt32(data, ref pos);
			SshPublicKey.ReadString(data, ref pos);
			byte[] keys = SshPublicKey.ReadString(data, ref pos);
			// Two check numbers, then the key type and its fields.
			pos = 8;
			string type = Encoding.ASCII.GetString(SshPublicKey.ReadString(keys, ref pos));
			byte[] Next() => SshPublicKey.ReadString(keys, ref pos);
			switch (SshPublicKey.GetIndex(type))
			{
				case 0:
					// n, e, d, iqmp, p, q, into a PKCS#1 RSAPrivateKey.
					BigInteger n = ToInteger(Next()), e = ToInteger(Next()), d = ToInteger(Next()), iqmp = ToInteger(Next()), p = ToInteger(Next()), q = ToInteger(Next());
					var writer = new AsnWriter(AsnEncodingRules.DER);
					writer.PushSequence();
					writer.WriteInteger(0);
					foreach (BigInteger value in new[] { n, e, d, p, q, d % (p - 1), d % (q - 1), iqmp })
					{
						writer.WriteInteger(value);
					}
					writer.PopSequence();
					var rsa = RSA.Create();
					rsa.ImportRSAPrivateKey(writer.Encode(), out _);
					return new AsymmetricKeyAlgorithm { Rsa = rsa, Oid = AsymmetricKeyAlgorithm.RsaOid };
				case 1:
					// p, q, g, y, x
					return AsymmetricKeyAlgorithm.FromDsa(Next(), Next(), Next(), Next(), Next());
				case 2:
					Next();
					return AsymmetricKeyAlgorithm.FromEd25519Seed(Next()[..32]);
				case 3:
				case 4:
				case 5:
				case 6:
					Next();
					return AsymmetricKeyAlgorithm.FromEcPoint(SshPublicKey.Oids[SshPublicKey.GetIndex(type)], Next(), Next());
				default:
					throw new NotSupportedException("Unsupported key type " + type + ".");
			}
		}

		private static BigInteger ToInteger(byte[] value) => new BigInteger(value, true, true);
	}
}
