/*
 * Loads SSH private keys from Data/Keys and checks that each one signs data its own public key
 * accepts; for several keys, SSH.NET reading the same file must accept the signature too.
 * SignsAndVerifies is the shared check. It takes the public key blob for an algorithm, signs Data,
 * then verifies the signature against the original and a one-character change. Other tests cover
 * keys that carry OpenSSH or X.509 certificates, the host key and certificate collections, ECDH
 * and Diffie-Hellman agreement, and ServerUser password checks.
 */
using System.Text;
using dalvino;
using Rebex.Net;
using Rebex.Net.Servers;
using Rebex.Security.Certificates;
using Rebex.Security.Cryptography;
using Renci.SshNet;
using Renci.SshNet.Security;
using Xunit;

namespace Security.Tests
{
	// Host keys from ssh-keygen files, client keys, certificates, key agreement and password hashes.
	public class KeyTests
	{
		/// <summary>
		/// Fixed input for every signature test; its value does not matter, only that signer and
		/// verifier see the same bytes.
		/// </summary>
		private static readonly byte[] Data = Encoding.ASCII.GetBytes("exchange hash");

		/// <summary>
		/// Resolves a key file name under Data/Keys in the test output directory.
		/// </summary>
		private static string DataFile(string name) => Path.Combine(AppContext.BaseDirectory, "Data", "Keys", name);

		private static void SignsAndVerifies(SshPrivateKey key, string algorithm)
		{
			// The public key blob for the chosen algorithm, as a server would send it.
			var publicKey = new SshPublicKey(key.GetPublicKey(algorithm));
			// The form returned with false is verified as it is; other tests wrap the form
			// returned with true in the algorithm name themselves through SshPublicKey.Strings
			// before verifying.
			byte[] signature = key.Sign(Data, algorithm, false);
			Assert.True(publicKey.VerifySignature(signature, Data, algorithm));
			// Changing the last character of the data must break the signature.
			Assert.False(publicKey.VerifySignature(signature, Encoding.ASCII.GetBytes("exchange hasH"), algorithm));
		}

		[Theory]
		[InlineData("rsa.key", "ssh-rsa", SshHostKeyAlgorithm.RSA, "yv3FoszczfrcMMGuynq0stJduAj8jhVMbynlBI+F9T8")]
		[InlineData("rsa_pem.key", "ssh-rsa", SshHostKeyAlgorithm.RSA, "4ppfFRwqKQvnTDPNfG2CjeKjP5DIeLAJu+hWzJHR6iM")]
		[InlineData("ecdsa256.key", "ecdsa-sha2-nistp256", SshHostKeyAlgorithm.ECDsaNistP256, "mdRlXw3lDLjBulzjndwQ6jvB6xljRD2qMxxNPpwQL/o")]
		[InlineData("ecdsa384.key", "ecdsa-sha2-nistp384", SshHostKeyAlgorithm.ECDsaNistP384, "rzPTm+EVnF9YMwU04ORRvlHV/933JlH715ed+C6nflM")]
		[InlineData("ecdsa521.key", "ecdsa-sha2-nistp521", SshHostKeyAlgorithm.ECDsaNistP521, "WA0zXUEK9A5Zl4MBWe5gKrVWmbbzmtwz0p8H+hQYPfY")]
		[InlineData("ed25519.key", "ssh-ed25519", SshHostKeyAlgorithm.ED25519, "zGF+SfK+5A+eSRCNPhHts+g20gTPaXc+Gjok3Xi6urk")]
		public void SshKeygenKey_SignsAndVerifies(string file, string algorithm, SshHostKeyAlgorithm kind, string fingerprint)
		{
			var key = new SshPrivateKey(DataFile(file));
			// KeyAlgorithm is the enum value and KeyAlgorithmId its SSH name; both must match the
			// file's key type.
			Assert.Equal(kind, key.KeyAlgorithm);
			Assert.Equal(algorithm, key.KeyAlgorithmId);
			// The blob is the one ssh-keygen -l fingerprints.
			Assert.Equal(fingerprint, new SshPublicKey(key.GetPublicKey(algorithm)).Fingerprint);
			SignsAndVerifies(key, algorithm);

			// SSH.NET, reading the same file, accepts the signature.
			var client = new PrivateKeyFile(DataFile(file));
			// SSH.NET lists the algorithms it can use with this key; the one named like ours must
			// verify our signature, which checks the signature against a second implementation.
			var verifier = client.HostKeyAlgorithms.OfType<KeyHostAlgorithm>().First(a => a.Name == algorithm);
			Assert.True(verifier.VerifySignature(Data, key.Sign(Data, algorithm, false)));
		}

		[Theory]
		[InlineData("dsa.key", "9LiT8L3QNIwN5myvGrVppiiEPAMe0PZvDzBstNXzTho")]
		[InlineData("dsa_pem.key", "K5XjoblNCM60Die+NM/R/5z7oG2Ff8IrlC6scAInCdE")]
		[InlineData("dsa_pkcs8.pem", "K5XjoblNCM60Die+NM/R/5z7oG2Ff8IrlC6scAInCdE")]
		public void DsaKey_SignsAndVerifies(string file, string fingerprint)
		{
			var key = new SshPrivateKey(DataFile(file));
			Assert.Equal(SshHostKeyAlgorithm.DSS, key.KeyAlgorithm);
			Assert.Equal("ssh-dss", key.KeyAlgorithmId);
			// The two PEM forms hold the same key, so they share a fingerprint, while dsa.key
			// holds a different one.
			Assert.Equal(fingerprint, new SshPublicKey(key.GetPublicKey("ssh-dss")).Fingerprint);
			SignsAndVerifies(key, "ssh-dss");
		}

		[Theory]
		[InlineData("rsa-sha2-256")]
		[InlineData("rsa-sha2-512")]
		public void RsaKey_SignsWithSha2(string algorithm)
		{
			// One RSA key serves several signature algorithms; the name passed to Sign picks the
			// hash.
			var key = new SshPrivateKey(DataFile("rsa.key"));
			SignsAndVerifies(key, algorithm);
			var client = new PrivateKeyFile(DataFile("rsa.key"));
			var verifier = client.HostKeyAlgorithms.OfType<KeyHostAlgorithm>().First(a => a.Name == algorithm);
			Assert.True(verifier.VerifySignature(Data, key.Sign(Data, algorithm, false)));
			// A SHA-1 signature does not pass as SHA-2.
			byte[] sha1 = SshPublicKey.Strings(Encoding.ASCII.GetBytes(algorithm), key.Sign(Data, "ssh-rsa", true));
			// The SHA-1 signature is relabeled with the SHA-2 name, so only the hash behind it
			// differs, and verification must still fail.
			Assert.False(new SshPublicKey(key.GetPublicKey(algorithm)).VerifySignature(sha1, Data, algorithm));
		}

		[Theory]
		[InlineData("ed25519_pkcs8.pem", "ssh-ed25519")]
		[InlineData("mldsa44.pem", "ssh-mldsa-44")]
		[InlineData("mldsa44_ed25519.pem", "ssh-mldsa44-ed25519")]
		[InlineData("mldsa87_p384.pem", "ssh-mldsa87-p384")]
		public void Pkcs8Key_SignsAndVerifies(string file, string algorithm)
		{
			var key = new SshPrivateKey(DataFile(file));
			// The id read from the file must agree with the name the library maps the key's enum
			// value to.
			Assert.Equal(algorithm, key.KeyAlgorithmId);
			Assert.Equal(algorithm, SshAlgorithmNames.GetHostKeyAlgorithmName(key.KeyAlgorithm));
			SignsAndVerifies(key, algorithm);
		}

		[Fact]
		public void CompositeKey_RefusesEitherHalfChanged()
		{
			var key = new SshPrivateKey(DataFile("mldsa44_ed25519.pem"));
			var publicKey = new SshPublicKey(key.GetPublicKey("ssh-mldsa44-ed25519"));
			// Signed in the bare form, so single bytes can be flipped before the signature is
			// wrapped with the algorithm name.
			byte[] signature = key.Sign(Data, "ssh-mldsa44-ed25519", true);
			// One bit is flipped near the start and one near the end, each on its own copy, and
			// each copy alone must fail to verify.
			foreach (int index in new[] { 100, signature.Length - 10 })
			{
				byte[] changed = (byte[])signature.Clone();
				changed[index] ^= 1;
				Assert.False(publicKey.VerifySignature(SshPublicKey.Strings(Encoding.ASCII.GetBytes("ssh-mldsa44-ed25519"), changed), Data, "ssh-mldsa44-ed25519"));
			}
		}

		[Fact]
		public void KeyWithOpenSshCertificate_ServesCertificateAlgorithm()
		{
			const string algorithm = "ecdsa-sha2-nistp256-cert-v01@openssh.com";
			var key = new SshPrivateKey(DataFile("host_cert.key"));
			// The key reports an attached OpenSSH certificate and uses the certificate algorithm
			// as its id.
			Assert.True(key.HasOpenSshCertificate);
			Assert.Equal(algorithm, key.KeyAlgorithmId);
			// A .pub line is the type, the base64 blob and an optional comment separated by
			// spaces, so field 1 is the certificate blob.
			string certificate = File.ReadAllText(DataFile("host_cert.key-cert.pub")).Split(' ')[1];
			Assert.Equal(certificate, Convert.ToBase64String(key.GetPublicKey(algorithm)));
			// It signs as the plain key algorithm.
			byte[] signature = key.Sign(Data, algorithm, false);
			// The signature verifies under the plain ecdsa-sha2-nistp256 key, because a
			// certificate algorithm signs with the key underneath.
			Assert.True(new SshPublicKey(key.GetPublicKey("ecdsa-sha2-nistp256")).VerifySignature(signature, Data, "ecdsa-sha2-nistp256"));
		}

		[Fact]
		public void EncryptedKey_IsRefused()
		{
			// Encrypted key files are rejected when loaded.
			Assert.Throws<NotSupportedException>(() => new SshPrivateKey(DataFile("ed25519_enc.key")));
		}

		[Fact]
		public void PfxChain_IsX509HostKey_AndGoesIntoCollections()
		{
			CertificateChain chain = CertificateChain.LoadPfx(DataFile("cert.pfx"), "test");
			Assert.True(chain.LeafCertificate.HasPrivateKey());
			// The PFX holds a self-signed certificate, so the leaf and the root are the same
			// object.
			Assert.Same(chain.LeafCertificate, chain.RootCertificate);

			var key = new SshPrivateKey(chain);
			// A key built from a certificate chain uses the X.509 variant of its ECDSA algorithm.
			Assert.Equal("x509v3-ecdsa-sha2-nistp256", key.KeyAlgorithmId);
			SignsAndVerifies(key, key.KeyAlgorithmId);
			// The public key blob for that algorithm carries the chain, and its leaf matches the
			// PFX's.
			Assert.Equal(chain.LeafCertificate.Thumbprint, new SshPublicKey(key.GetPublicKey(key.KeyAlgorithmId)).GetCertificateChain().LeafCertificate.Thumbprint);

			var keys = new HostKeyCollection();
			keys.Add(key);
			Assert.True(keys.HasCertificates());
			var certificates = new CertificateChainCollection();
			certificates.Add(chain);
			Assert.True(certificates.ContainsSshKeys());
			// The same chain cannot be added twice.
			Assert.Throws<InvalidOperationException>(() => certificates.Add(chain));
		}

		[Fact]
		public void HostKeyCollection_HoldsOneKeyPerAlgorithm()
		{
			var keys = new HostKeyCollection();
			keys.Add(new SshPrivateKey(DataFile("rsa.key")));
			keys.Add(new SshPrivateKey(DataFile("ed25519.key")));
			// rsa_pem.key is also RSA, so its algorithm is already taken and the add is refused,
			// leaving the count at 2.
			Assert.Throws<InvalidOperationException>(() => keys.Add(new SshPrivateKey(DataFile("rsa_pem.key"))));
			Assert.Equal(2, keys.Count);
		}

		[Theory]
		[InlineData("1.3.101.110")]
		[InlineData("1.2.840.10045.3.1.7")]
		[InlineData("1.3.132.0.35")]
		public void EcdhKeys_AgreeOnSecret(string curve)
		{
			// Each side generates its own key on the given curve and derives the secret from the
			// other's public value; the two results must be equal.
			using var server = new AsymmetricKeyAlgorithm();
			using var client = new AsymmetricKeyAlgorithm();
			server.GenerateKey(AsymmetricKeyAlgorithmId.ECDH, curve);
			client.GenerateKey(AsymmetricKeyAlgorithmId.ECDH, curve);
			Assert.Equal(server.DeriveSharedSecret(client.GetPublicValue()), client.DeriveSharedSecret(server.GetPublicValue()));
		}

		[Fact]
		public void DiffieHellman_AgreesOnSecret_AndRefusesOne()
		{
			// RFC 3526 group 14 is too long to quote here; a 2^127-1 toy group checks the rule.
			var group = new DiffieHellmanParameters { P = Convert.FromHexString("7FFFFFFFFFFFFFFFFFFFFFFFFFFFFFFF"), G = new byte[] { 3 } };
			using var server = new AsymmetricKeyAlgorithm();
			using var client = new AsymmetricKeyAlgorithm();
			server.ImportKey(group);
			client.ImportKey(group);
			Assert.Equal(server.DeriveSharedSecret(client.GetPublicValue()), client.DeriveSharedSecret(server.GetPublicValue()));
			// A public value of 1 is refused: 1 to any power is 1, so the shared secret would be
			// fixed whatever the private keys are.
			Assert.Throws<System.Security.Cryptography.CryptographicException>(() => server.DeriveSharedSecret(new byte[] { 1 }));
		}

		[Fact]
		public void ServerUser_ChecksPassword()
		{
			var user = new ServerUser("alice", "correct horse");
			// The comparison is exact, so changing the case of one letter fails.
			Assert.True(user.CheckPassword("correct horse"));
			Assert.False(user.CheckPassword("correct horsE"));
			// A user created with a null password does not accept even the empty string.
			Assert.False(new ServerUser("bob", null).CheckPassword(""));
		}
	}
}
