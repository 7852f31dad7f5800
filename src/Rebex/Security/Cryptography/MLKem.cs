/*
 * Wraps the Bouncy Castle ML-KEM key types. One side generates a key pair and publishes its public
 * key. The other side imports that key and calls Encapsulate to get a ciphertext and a shared
 * secret. The first side then recovers the same secret by calling Decapsulate on that ciphertext.
 * Instances from ImportEncapsulationKey hold no private key, so they can encapsulate but not
 * decapsulate. Create exposes the operations as delegates looked up by name, and Dispose zeroes
 * the private key seed.
 */
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Kems;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities;
using System;
using Org.BouncyCastle.Asn1;

namespace Rebex.Security.Cryptography
{
	// Ref: FIPS 203 Module-Lattice-Based Key-Encapsulation Mechanism Standard
	// https://nvlpubs.nist.gov/nistpubs/fips/nist.fips.203.pdf

	/// <summary>
	/// Implements ML-KEM (Module-Lattice-Based Key-Encapsulation Mechanism).
	/// </summary>
	/// <remarks>
	/// ML-KEM can be used to exchange secret symetric keys without sending them, using asymetric cryptography.
	/// Three parameter sets are currently defined. In order of increasing size and security, the names are ML-KEM-512, ML-KEM-768, and ML-KEM-1024.
	/// </remarks>
	internal class MLKem : IDisposable
	{
		#region Fields

		/// <summary>
		/// _privateKey is null for instances made by ImportEncapsulationKey.
		/// </summary>
		private readonly MLKemPublicKeyParameters _publicKey;
		private readonly MLKemPrivateKeyParameters _privateKey;
		private readonly MLKemParameters _parameters;
		private bool _disposed;

		#endregion

		#region Constructors

		/// <summary>
		/// Initializes a new instance of the MLKem class.
		/// </summary>
		private MLKem(MLKemPublicKeyParameters publicKey, MLKemPrivateKeyParameters privateKey, MLKemParameters parameters)
		{
			this._privateKey = privateKey;
			this._publicKey = publicKey;
			this._parameters = parameters;
		}

		#endregion

		#region Methods

		private void CheckDisposed()
		{
			if (this._disposed)
			{
				throw new ObjectDisposedException(nameof(MLKem));
			}
		}

		private void CheckPrivateKey()
		{
			if (this._privateKey == null)
			{
				throw new InvalidOperationException("Private key not available.");
			}
		}

		/// <summary>
		/// Looks up the OID the same way as in MLDsa; an algorithm whose OID is missing from the
		/// library table throws ArgumentException.
		/// </summary>
		private static MLKemParameters GetParameters(MLKemAlgorithm algorithm)
		{
			if (algorithm == null)
			{
				throw new ArgumentNullException(nameof(algorithm));
			}

			if (!MLKemParameters.ByOid.TryGetValue(algorithm.Id, out var parameters))
			{
				throw new ArgumentException("Unknown algorithm.", nameof(algorithm));
			}

			return parameters;
		}

		/// <summary>
		/// Generates a new ML-KEM key using the specified algorithm.
		/// </summary>
		public static MLKem GenerateKey(MLKemAlgorithm algorithm)
		{
			var parameters = GetParameters(algorithm);

			var generator = new MLKemKeyPairGenerator();
			generator.Init(new MLKemKeyGenerationParameters(new SecureRandom(), parameters));

			AsymmetricCipherKeyPair pair = generator.GenerateKeyPair();
			return new MLKem((MLKemPublicKeyParameters)pair.Public, (MLKemPrivateKeyParameters)pair.Private, parameters);
		}

		/// <summary>
		/// Imports ML-KEM public key using the specified algorithm.
		/// </summary>
		public static MLKem ImportEncapsulationKey(MLKemAlgorithm algorithm, byte[] publicKey)
		{
			var parameters = GetParameters(algorithm);

			MLKemPublicKeyParameters encapsulationKey = MLKemPublicKeyParameters.FromEncoding(parameters, publicKey);
			// This instance holds only the public key, so calling Decapsulate on it fails in
			// CheckPrivateKey.
			return new MLKem(encapsulationKey, null, parameters);
		}

		/// <summary>
		/// Exports the public key.
		/// </summary>
		public byte[] ExportPublicKey()
		{
			this.CheckDisposed();

			return _publicKey.GetEncoded();
		}

		/// <summary>
		/// Encapsulates a shared secret for the specified algorithm.
		/// </summary>
		public void Encapsulate(out byte[] ciphertext, out byte[] sharedSecret)
		{
			this.CheckDisposed();

			MLKemEncapsulator encapsulator = new MLKemEncapsulator(_parameters);
			// Encapsulation needs only the public key plus fresh randomness, so each call gives a
			// new ciphertext and a new secret, even on the same instance.
			encapsulator.Init(new ParametersWithRandom(_publicKey, new SecureRandom()));

			// Both buffers are sized by the encapsulator, because the ciphertext length depends on
			// the parameter set.
			ciphertext = new byte[encapsulator.EncapsulationLength];
			sharedSecret = new byte[encapsulator.SecretLength];
			encapsulator.Encapsulate(ciphertext, 0, ciphertext.Length, sharedSecret, 0, sharedSecret.Length);
		}

		/// <summary>
		/// Decapsulates a shared secret from the specified ciphertext.
		/// </summary>
		public byte[] Decapsulate(byte[] ciphertext)
		{
			if (ciphertext == null)
			{
				throw new ArgumentNullException(nameof(ciphertext));
			}

			this.CheckDisposed();
			// Needs the private key. The ciphertext must come from Encapsulate against the
			// matching public key for both sides to end up with the same secret.
			this.CheckPrivateKey();

			MLKemDecapsulator decapsulator = new MLKemDecapsulator(_parameters);
			decapsulator.Init(_privateKey);

			byte[] sharedSecret = new byte[decapsulator.SecretLength];
			decapsulator.Decapsulate(ciphertext, 0, ciphertext.Length, sharedSecret, 0, sharedSecret.Length);
			return sharedSecret;
		}

		#endregion

		#region Creator API

		public static object Create(string algorithm)
		{
			// Names are tried first, then the string is read as a dotted OID; if neither matches,
			// Create returns null.
			if (!MLKemParameters.ByName.TryGetValue(algorithm, out var parameters))
			{
				var oid = new DerObjectIdentifier(algorithm);
				if (!MLKemParameters.ByOid.TryGetValue(oid, out parameters))
				{
					return null;
				}
			}

			var alg = new MLKemAlgorithm(parameters.Oid);
			return new Func<string, object>(methodName =>
			{
				if (methodName == null)
				{
					return typeof(MLKem);
				}

				switch (methodName)
				{
					case nameof(GenerateKey): return new Func<object>(() => GenerateKey(alg));
					case nameof(ImportEncapsulationKey): return new Func<byte[], object>(source => ImportEncapsulationKey(alg, source));
					case nameof(ExportPublicKey): return new Func<object, byte[]>(obj => AsMLKem(obj).ExportPublicKey());
					case nameof(Decapsulate): return new Func<object, byte[], byte[]>((obj, ciphertext) => AsMLKem(obj).Decapsulate(ciphertext));
					// A Func cannot carry out parameters, so the ciphertext and the secret come
					// back as a Tuple, with the ciphertext in Item1 and the secret in Item2.
					case nameof(Encapsulate): return new Func<object, Tuple<byte[], byte[]>>(obj =>
					{
						AsMLKem(obj).Encapsulate(out byte[] ciphertext, out byte[] sharedSecret);
						return new Tuple<byte[], byte[]>(ciphertext, sharedSecret);
					});
					case nameof(Dispose): return new Action<object>(obj => AsMLKem(obj).Dispose());
				}

				throw new NotSupportedException("Method not supported.");
			});
		}

		#endregion

		/// <inheritdoc />
		public void Dispose()
		{
			// Sets the flag so later calls throw ObjectDisposedException; only the seed array of
			// the private key is zeroed here.
			_disposed = true;

			MLKemPrivateKeyParameters p = _privateKey;
			if (p != null)
			{
				Arrays.Clear(p.Seed);
			}
		}

		/// <summary>
		/// Casts an instance passed to a Create delegate back to MLKem; null or any other type
		/// throws NotSupportedException.
		/// </summary>
		internal static MLKem AsMLKem(object obj) => (obj as MLKem) ?? throw new NotSupportedException("Unsupported object type.");
	}
}
