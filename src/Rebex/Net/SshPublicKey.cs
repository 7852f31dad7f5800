using System;
using System.Buffers.Binary;
using System.IO;
using System.Text;
using dalvino;
using Rebex.Security.Certificates;
using Rebex.Security.Cryptography;

namespace Rebex.Net
{
	/// <summary>
	/// A public key in SSH form, such as a client offers for public key authentication.
	/// </summary>
	public class SshPublicKey
	{
		// Plain SSH key names, the OID each key has, and its host key algorithm, index for index.
		internal static readonly string[] Names = { "ssh-rsa", "ssh-dss", "ssh-ed25519", "ecdsa-sha2-nistp256", "ecdsa-sha2-nistp384", "ecdsa-sha2-nistp521", "ecdsa-sha2-1.3.132.0.10", "ssh-mldsa-44", "ssh-mldsa-65", "ssh-mldsa-87", "ssh-mldsa44-ed25519", "ssh-mldsa87-p384" };
		internal static readonly string[] Oids = { AsymmetricKeyAlgorithm.RsaOid, AsymmetricKeyAlgorithm.DsaOid, AsymmetricKeyAlgorithm.Ed25519Oid, "1.2.840.10045.3.1.7", "1.3.132.0.34", "1.3.132.0.35", "1.3.132.0.10", "2.16.840.1.101.3.4.3.17", "2.16.840.1.101.3.4.3.18", "2.16.840.1.101.3.4.3.19", AsymmetricKeyAlgorithm.Composite44Oid, AsymmetricKeyAlgorithm.Composite87Oid };
		internal static readonly SshHostKeyAlgorithm[] Algorithms =
		{
			SshHostKeyAlgorithm.RSA, SshHostKeyAlgorithm.DSS, SshHostKeyAlgorithm.ED25519,
			SshHostKeyAlgorithm.ECDsaNistP256, SshHostKeyAlgorithm.ECDsaNistP384, SshHostKeyAlgorithm.ECDsaNistP521, SshHostKeyAlgorithm.ECDsaSecp256k1,
			SshHostKeyAlgorithm.MLDsa44, SshHostKeyAlgorithm.MLDsa65, SshHostKeyAlgorithm.MLDsa87,
			SshHostKeyAlgorithm.ED25519 | SshHostKeyAlgorithm.MLDsa44, SshHostKeyAlgorithm.ECDsaNistP384 | SshHostKeyAlgorithm.MLDsa87,
		};

		private readonly byte[] blob;
		private readonly CertificateChain chain;
		internal readonly AsymmetricKeyAlgorithm Key;

		/// <summary>
		/// Parses an SSH public key blob: a plain key, or an x509v3 key with its certificates.
		/// </summary>
		public SshPublicKey(byte[] blob)
		{
			this.blob = blob ?? throw new ArgumentNullException(nameof(blob));
			int pos = 0;
			string name = Encoding.ASCII.GetString(ReadString(blob, ref pos));
			if (name.StartsWith(SshAlgorithmNames.X509Prefix, StringComparison.Ordinal))
			{
				chain = new CertificateChain();
				for (uint count = ReadUInt32(blob, ref pos); count > 0; count--)
				{
					chain.Add(new Certificate(ReadString(blob, ref pos)));
				}
				Key = chain.LeafCertificate?.Key ?? throw new FormatException("No certificate in key.");
				return;
			}
			int index = GetIndex(name);
			switch (index)
			{
				case -1:
					throw new NotSupportedException("Unsupported key type " + name + ".");
				case 0:
					byte[] e = ReadString(blob, ref pos), n = ReadString(blob, ref pos);
					Key = new AsymmetricKeyAlgorithm { Rsa = System.Security.Cryptography.RSA.Create(new System.Security.Cryptography.RSAParameters { Exponent = Trim(e), Modulus = Trim(n) }), Oid = Oids[0] };
					break;
				case 1:
					// p, q, g, y
					Key = AsymmetricKeyAlgorithm.FromDsa(ReadString(blob, ref pos), ReadString(blob, ref pos), ReadString(blob, ref pos), ReadString(blob, ref pos), null);
					break;
				case 3:
				case 4:
				case 5:
				case 6:
					ReadString(blob, ref pos);
					goto default;
				default:
					Key = AsymmetricKeyAlgorithm.FromPublicKey(Oids[index], ReadString(blob, ref pos));
					break;
			}
		}

		/// <summary>
		/// The SSH public key blob.
		/// </summary>
		public byte[] GetPublicKey() => (byte[])blob.Clone();

		/// <summary>
		/// Base64 SHA-256 of the blob, as ssh-keygen -l prints it after "SHA256:".
		/// </summary>
		public string Fingerprint => Convert.ToBase64String(System.Security.Cryptography.SHA256.HashData(blob)).TrimEnd('=');

		/// <summary>
		/// The certificates of an x509v3 key; null for a plain key.
		/// </summary>
		public CertificateChain GetCertificateChain() => chain;

		/// <summary>
		/// Verifies an SSH signature blob over data; a malformed or wrong signature gives false.
		/// </summary>
		internal bool VerifySignature(byte[] signature, byte[] data, string algorithm)
		{
			try
			{
				int pos = 0;
				string name = Encoding.ASCII.GetString(ReadString(signature, ref pos));
				byte[] value = ReadString(signature, ref pos);
				if (Key.Ec != null)
				{
					// mpint r and s, to the fixed-width r||s .NET verifies.
					int n = (Key.Ec.KeySize + 7) / 8, p = 0;
					byte[] r = AsymmetricKeyAlgorithm.Pad(ReadString(value, ref p), n), s = AsymmetricKeyAlgorithm.Pad(ReadString(value, ref p), n);
					value = ByteArrayHelper.Concat(r, s);
				}
				return Key.VerifyMessage(data, value, GetParameters(Key, name));
			}
			catch (Exception e) when (e is FormatException || e is System.Security.Cryptography.CryptographicException || e is ArgumentException)
			{
				return false;
			}
		}

		/// <summary>
		/// The signature inside an SSH signature blob, with the OID of its algorithm.
		/// </summary>
		internal static byte[] ParseSignature(byte[] signature, out string oid)
		{
			int pos = 0;
			oid = SshAlgorithmNames.GetSignatureAlgorithmOid(Encoding.ASCII.GetString(ReadString(signature, ref pos)));
			return ReadString(signature, ref pos);
		}

		#region SSH encoding

		/// <summary>
		/// Index of a plain key name in Names; the three ML-DSA spellings all count.
		/// </summary>
		internal static int GetIndex(string name)
		{
			int index = Array.IndexOf(Names, name);
			return index >= 0 ? index : Array.IndexOf(Oids, SshAlgorithmNames.GetSignatureAlgorithmOid(name));
		}

		/// <summary>
		/// The public key blob of a key (with its chain for x509v3 names) under an algorithm name.
		/// </summary>
		internal static byte[] GetBlob(AsymmetricKeyAlgorithm key, CertificateChain chain, string algorithm)
		{
			byte[] name = Encoding.ASCII.GetBytes(algorithm);
			if (chain != null)
			{
				if (algorithm.StartsWith("x509v3-sign-", StringComparison.Ordinal))
				{
					// The older x509v3-sign-* names send the bare certificate.
					return chain.LeafCertificate.GetRawCertData();
				}
				// RFC 6187: the name, the certificates, and no OCSP responses.
				var output = new MemoryStream();
				output.Write(Strings(name));
				output.Write(UInt32(chain.Count));
				foreach (Certificate certificate in chain)
				{
					output.Write(Strings(certificate.GetRawCertData()));
				}
				output.Write(UInt32(0));
				return output.ToArray();
			}
			if (key.Rsa != null)
			{
				var parameters = key.Rsa.ExportParameters(false);
				return Strings(Encoding.ASCII.GetBytes(Names[0]), ByteArrayHelper.ToMpint(parameters.Exponent), ByteArrayHelper.ToMpint(parameters.Modulus));
			}
			if (key.Dsa != null)
			{
				var parameters = key.Dsa.ExportParameters(false);
				return Strings(Encoding.ASCII.GetBytes(Names[1]), ByteArrayHelper.ToMpint(parameters.P), ByteArrayHelper.ToMpint(parameters.Q), ByteArrayHelper.ToMpint(parameters.G), ByteArrayHelper.ToMpint(parameters.Y));
			}
			if (key.Ec != null)
			{
				string curve = algorithm.Substring("ecdsa-sha2-".Length);
				return Strings(name, Encoding.ASCII.GetBytes(curve), key.GetPublicKey());
			}
			return Strings(name, key.GetPublicKey());
		}

		/// <summary>
		/// The signature part of an SSH signature blob made with the key under an algorithm name.
		/// </summary>
		internal static byte[] Sign(AsymmetricKeyAlgorithm key, byte[] data, string algorithm)
		{
			byte[] signature = key.SignMessage(data, GetParameters(key, algorithm));
			if (key.Ec == null)
			{
				return signature;
			}
			int n = signature.Length / 2;
			return Strings(ByteArrayHelper.ToMpint(signature[..n]), ByteArrayHelper.ToMpint(signature[n..]));
		}

		// RSA hashes as its name says (SHA-1 when it names none), DSA with SHA-1, ECDSA by curve size.
		private static SignatureParameters GetParameters(AsymmetricKeyAlgorithm key, string algorithm)
		{
			HashingAlgorithmId hash = HashingAlgorithmId.SHA1;
			if (key.Rsa != null)
			{
				hash = algorithm.Contains("512") ? HashingAlgorithmId.SHA512 : algorithm.Contains("384") ? HashingAlgorithmId.SHA384 : algorithm.Contains("256") ? HashingAlgorithmId.SHA256 : hash;
			}
			else if (key.Ec != null)
			{
				hash = key.Ec.KeySize > 384 ? HashingAlgorithmId.SHA512 : key.Ec.KeySize > 256 ? HashingAlgorithmId.SHA384 : HashingAlgorithmId.SHA256;
			}
			return new SignatureParameters { HashAlgorithm = hash };
		}

		/// <summary>
		/// Each part as an SSH string (uint32 length, then the bytes), one after another.
		/// </summary>
		internal static byte[] Strings(params byte[][] parts)
		{
			var output = new MemoryStream();
			foreach (byte[] part in parts)
			{
				output.Write(UInt32(part.Length));
				output.Write(part);
			}
			return output.ToArray();
		}

		internal static byte[] ReadString(byte[] data, ref int pos)
		{
			uint length = ReadUInt32(data, ref pos);
			if (length > data.Length - pos)
			{
				throw new FormatException("Invalid SSH data.");
			}
			byte[] value = data[pos..(pos + (int)length)];
			pos += (int)length;
			return value;
		}

		internal static uint ReadUInt32(byte[] data, ref int pos)
		{
			if (data.Length - pos < 4)
			{
				throw new FormatException("Invalid SSH data.");
			}
			pos += 4;
			return BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(pos - 4));
		}

		private static byte[] UInt32(int value)
		{
			var bytes = new byte[4];
			ByteArrayHelper.WriteUInt32BigEndian(bytes, 0, value);
			return bytes;
		}

		// An mpint as .NET takes it: no leading zero bytes.
		private static byte[] Trim(byte[] value) => value.AsSpan().TrimStart((byte)0).ToArray();

		#endregion
	}
}
