/*
 * Holds the SSH server's private host keys, at most one per host key algorithm. A key that carries
 * a certificate is filed under its certificate's algorithm combined with the Certificate flag.
 * GetHostKeyAlgorithm derives that dictionary key for both Add and Remove, so both look in the
 * same slot for the same key. IsReadOnly is set only from inside the assembly and blocks Add,
 * Remove and Clear, while lookups and enumeration keep working.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Rebex.Net;
using Rebex.Security.Certificates;
using Rebex.Security.Cryptography;

namespace dalvino;

internal class HostKeyCollection : ICollection<SshPrivateKey>, IEnumerable<SshPrivateKey>, IEnumerable
{
	/// <summary>
	/// Keyed by the derived algorithm, so a second key of the same kind can never be stored; the
	/// values are what callers enumerate.
	/// </summary>
	private readonly Dictionary<SshHostKeyAlgorithm, SshPrivateKey> keys;

	private bool readOnly;

	public int Count => keys.Count;

	public bool IsReadOnly
	{
		get
		{
			return readOnly;
		}
		internal set
		{
			readOnly = value;
		}
	}

	internal HostKeyCollection()
	{
		keys = new Dictionary<SshHostKeyAlgorithm, SshPrivateKey>();
	}

	/// <summary>
	/// The algorithm check runs first, so an unsupported key throws ArgumentException or
	/// NotSupportedException even on a read-only collection. After that come the read-only state, a
	/// duplicate algorithm and the certificate's private key, in that order. Example: a second
	/// plain RSA key maps to SshHostKeyAlgorithm.RSA again and fails with
	/// InvalidOperationException.
	/// </summary>
	public void Add(SshPrivateKey item)
	{
		if (item == null)
		{
			throw new ArgumentNullException("sshPrivateKey");
		}
		SshHostKeyAlgorithm algorithm = GetHostKeyAlgorithm(item);
		Certificate certificate = null;
		switch (algorithm)
		{
		// Certificate-backed keys get no platform check here; the certificate is kept so its
		// private key can be tested after the other checks.
		case SshHostKeyAlgorithm.RSA | SshHostKeyAlgorithm.Certificate:
		case SshHostKeyAlgorithm.DSS | SshHostKeyAlgorithm.Certificate:
		case SshHostKeyAlgorithm.Certificate | SshHostKeyAlgorithm.ECDsaNistP256:
		case SshHostKeyAlgorithm.Certificate | SshHostKeyAlgorithm.ECDsaNistP384:
		case SshHostKeyAlgorithm.Certificate | SshHostKeyAlgorithm.ECDsaNistP521:
		case SshHostKeyAlgorithm.Certificate | SshHostKeyAlgorithm.MLDsa44:
		case SshHostKeyAlgorithm.Certificate | SshHostKeyAlgorithm.MLDsa65:
		case SshHostKeyAlgorithm.Certificate | SshHostKeyAlgorithm.MLDsa87:
			certificate = item.Certificate;
			break;
		case SshHostKeyAlgorithm.RSA:
		case SshHostKeyAlgorithm.DSS:
			break;
		// GetHostKeyAlgorithm returns the bare Certificate value for certificates whose algorithm
		// or OID it does not map, so such keys are refused here.
		case SshHostKeyAlgorithm.Certificate:
			throw new ArgumentException("Unsupported certificate type.");
		// Each elliptic-curve, EdDSA and ML-DSA case asks AsymmetricKeyAlgorithm whether the
		// platform supports that algorithm with the listed OID, and throws NotSupportedException
		// if it does not.
		case SshHostKeyAlgorithm.ECDsaNistP256:
			if (!AsymmetricKeyAlgorithm.IsSupported(AsymmetricKeyAlgorithmId.ECDsa, "1.2.840.10045.3.1.7", 0))
			{
				throw new NotSupportedException("NIST P-256 ECDSA keys are not supported on this platform.");
			}
			break;
		case SshHostKeyAlgorithm.ECDsaNistP384:
			if (!AsymmetricKeyAlgorithm.IsSupported(AsymmetricKeyAlgorithmId.ECDsa, "1.3.132.0.34", 0))
			{
				throw new NotSupportedException("NIST P-384 ECDSA keys are not supported on this platform.");
			}
			break;
		case SshHostKeyAlgorithm.ECDsaNistP521:
			if (!AsymmetricKeyAlgorithm.IsSupported(AsymmetricKeyAlgorithmId.ECDsa, "1.3.132.0.35", 0))
			{
				throw new NotSupportedException("NIST P-521 ECDSA keys are not supported on this platform.");
			}
			break;
		case SshHostKeyAlgorithm.ECDsaSecp256k1:
			if (!AsymmetricKeyAlgorithm.IsSupported(AsymmetricKeyAlgorithmId.ECDsa, "1.3.132.0.10", 0))
			{
				throw new NotSupportedException("Secp256k1 ECDSA keys are not supported on this platform.");
			}
			break;
		case SshHostKeyAlgorithm.ED25519:
			if (!AsymmetricKeyAlgorithm.IsSupported(AsymmetricKeyAlgorithmId.EdDsa, "1.3.101.112", 0))
			{
				throw new NotSupportedException("ED25519 keys are only supported with a plugin.");
			}
			break;
		case SshHostKeyAlgorithm.MLDsa44:
		// Because it is not plain MLDsa44, the combined value must pass both the ML-DSA check and
		// the EdDsa check below.
		case SshHostKeyAlgorithm.ED25519 | SshHostKeyAlgorithm.MLDsa44:
			if (!AsymmetricKeyAlgorithm.IsSupported(AsymmetricKeyAlgorithmId.MLDsa, "2.16.840.1.101.3.4.3.17", 0))
			{
				throw new NotSupportedException("ML-DSA keys are only supported with a plugin.");
			}
			if (algorithm != SshHostKeyAlgorithm.MLDsa44 && !AsymmetricKeyAlgorithm.IsSupported(AsymmetricKeyAlgorithmId.EdDsa, "1.3.101.112", 0))
			{
				throw new NotSupportedException("ED25519 keys are only supported with a plugin.");
			}
			break;
		case SshHostKeyAlgorithm.MLDsa65:
			if (!AsymmetricKeyAlgorithm.IsSupported(AsymmetricKeyAlgorithmId.MLDsa, "2.16.840.1.101.3.4.3.18", 0))
			{
				throw new NotSupportedException("ML-DSA keys are only supported with a plugin.");
			}
			break;
		case SshHostKeyAlgorithm.MLDsa87:
		// Likewise, the combined value here must pass both the ML-DSA check and the ECDsa check
		// that follows.
		case SshHostKeyAlgorithm.ECDsaNistP384 | SshHostKeyAlgorithm.MLDsa87:
			if (!AsymmetricKeyAlgorithm.IsSupported(AsymmetricKeyAlgorithmId.MLDsa, "2.16.840.1.101.3.4.3.19", 0))
			{
				throw new NotSupportedException("ML-DSA keys are only supported with a plugin.");
			}
			if (algorithm != SshHostKeyAlgorithm.MLDsa87 && !AsymmetricKeyAlgorithm.IsSupported(AsymmetricKeyAlgorithmId.ECDsa, "1.3.132.0.34", 0))
			{
				throw new NotSupportedException("NIST P-384 ECDSA keys are not supported on this platform.");
			}
			break;
		default:
			throw new ArgumentException("Unsupported key type.");
		}
		if (readOnly)
		{
			throw new InvalidOperationException("Collection is read-only while the server is running.");
		}
		if (keys.ContainsKey(algorithm))
		{
			throw new InvalidOperationException(StringHelper.Format("Already contains a {0} key.", algorithm));
		}
		// Only certificate-backed keys reach this test, since certificate stays null in every
		// other case.
		if (certificate != null && !certificate.HasPrivateKey())
		{
			throw new InvalidOperationException("Unable to acquire the private key associated with the certificate.");
		}
		keys.Add(algorithm, item);
	}

	/// <summary>
	/// Removal goes by reference: the key stored under the derived algorithm must be the same
	/// object, so a separate instance of an equal key returns false and leaves the collection
	/// unchanged.
	/// </summary>
	public bool Remove(SshPrivateKey item)
	{
		if (item == null)
		{
			throw new ArgumentNullException("item");
		}
		if (readOnly)
		{
			throw new InvalidOperationException("Collection is read-only while the server is running.");
		}
		SshHostKeyAlgorithm algorithm = GetHostKeyAlgorithm(item);
		if (!keys.TryGetValue(algorithm, out var value))
		{
			return false;
		}
		if ((object)item != (object)value)
		{
			return false;
		}
		return keys.Remove(algorithm);
	}

	/// <summary>
	/// Without a certificate the key's own KeyAlgorithm is returned unchanged. With one, RSA and
	/// DSA map directly, while ECDsa and MLDsa also depend on the OID string returned by GetKeyCurveOid. Any
	/// unmatched algorithm or OID falls back to the bare Certificate value, which Add rejects.
	/// </summary>
	private static SshHostKeyAlgorithm GetHostKeyAlgorithm(SshPrivateKey key)
	{
		Certificate certificate = key.Certificate;
		if (certificate == null)
		{
			return key.KeyAlgorithm;
		}
		KeyAlgorithm keyAlgorithm = certificate.KeyAlgorithm;
		switch (keyAlgorithm)
		{
		case KeyAlgorithm.RSA:
			return SshHostKeyAlgorithm.RSA | SshHostKeyAlgorithm.Certificate;
		case KeyAlgorithm.DSA:
			return SshHostKeyAlgorithm.DSS | SshHostKeyAlgorithm.Certificate;
		case KeyAlgorithm.ECDsa:
			switch (certificate.GetKeyCurveOid())
			{
			case "1.2.840.10045.3.1.7":
				return SshHostKeyAlgorithm.Certificate | SshHostKeyAlgorithm.ECDsaNistP256;
			case "1.3.132.0.34":
				return SshHostKeyAlgorithm.Certificate | SshHostKeyAlgorithm.ECDsaNistP384;
			case "1.3.132.0.35":
				return SshHostKeyAlgorithm.Certificate | SshHostKeyAlgorithm.ECDsaNistP521;
			default:
				return SshHostKeyAlgorithm.Certificate;
			}
		case KeyAlgorithm.MLDsa:
			switch (certificate.GetKeyCurveOid())
			{
			case "2.16.840.1.101.3.4.3.17":
				return SshHostKeyAlgorithm.Certificate | SshHostKeyAlgorithm.MLDsa44;
			case "2.16.840.1.101.3.4.3.18":
				return SshHostKeyAlgorithm.Certificate | SshHostKeyAlgorithm.MLDsa65;
			case "2.16.840.1.101.3.4.3.19":
				return SshHostKeyAlgorithm.Certificate | SshHostKeyAlgorithm.MLDsa87;
			default:
				return SshHostKeyAlgorithm.Certificate;
			}
		default:
			return SshHostKeyAlgorithm.Certificate;
		}
	}

	public void Clear()
	{
		if (readOnly)
		{
			throw new InvalidOperationException("Collection is read-only while the server is running.");
		}
		keys.Clear();
	}

	/// <summary>
	/// Ignores the read-only flag and searches the stored values instead of deriving the algorithm.
	/// </summary>
	public bool Contains(SshPrivateKey item)
	{
		if (item == null)
		{
			throw new ArgumentNullException("item");
		}
		return keys.ContainsValue(item);
	}

	void ICollection<SshPrivateKey>.CopyTo(SshPrivateKey[] array, int arrayIndex)
	{
		keys.Values.CopyTo(array, arrayIndex);
	}

	public IEnumerator<SshPrivateKey> GetEnumerator()
	{
		return keys.Values.GetEnumerator();
	}

	IEnumerator IEnumerable.GetEnumerator()
	{
		return GetEnumerator();
	}

	/// <summary>
	/// Stops at the first stored key that has a certificate, and returns false for an empty
	/// collection.
	/// </summary>
	internal bool HasCertificates()
	{
		foreach (SshPrivateKey key in keys.Values)
		{
			if (key.Certificate != null)
			{
				return true;
			}
		}
		return false;
	}
}
