/*
 * Wraps the Bouncy Castle ML-DSA key and signer types in one object that holds a parameter set, a
 * public key and, if present, a private key. The static factories turn an MLDsaAlgorithm into
 * library parameters, then either generate a key pair or decode key bytes. Instances built from a
 * public key alone can verify, but cannot sign or export private material. Every export, sign and
 * verify call checks a disposed flag first, and Dispose zeroes the private key arrays. Create
 * offers the same operations as untyped delegates, looked up by method name, for callers that bind
 * late.
 */
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Nist;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities;
using System;

namespace Rebex.Security.Cryptography
{
	// Ref: FIPS 204 Module-Lattice-Based Digital Signature Standard
	// https://nvlpubs.nist.gov/nistpubs/fips/nist.fips.204.pdf

	/// <summary>
	/// Implements ML-DSA (Module-Lattice-Based Digital Signature Algorithm).
	/// </summary>
	/// <remarks>
	/// ML-DSA can be used to sign and verify messages using the module learning-with-errors (MLWE) lattice problem.
	/// Three parameter sets are supported: ML-DSA-44, ML-DSA-65, and ML-DSA-87.
	/// </remarks>
	internal class MLDsa : IDisposable
	{
		#region Fields

		/// <summary>
		/// Every factory sets the public key, including the private-key imports, which derive it
		/// from the private key; _privateKey is null only for instances from ImportPublicKey.
		/// </summary>
		private readonly MLDsaPublicKeyParameters _publicKey;
		private readonly MLDsaPrivateKeyParameters _privateKey;
		/// <summary>
		/// Kept because a new MLDsaSigner is built from the parameter set on each sign or verify
		/// call.
		/// </summary>
		private readonly MLDsaParameters _parameters;
		private bool _disposed;

		#endregion

		#region Constructors

		/// <summary>
		/// Initializes a new instance of the MLDsa class.
		/// </summary>
		private MLDsa(MLDsaPublicKeyParameters publicKey, MLDsaPrivateKeyParameters privateKey, MLDsaParameters parameters)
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
				throw new ObjectDisposedException(nameof(MLDsa));
			}
		}

		/// <summary>
		/// Guards the operations that need secret material, so an instance from ImportPublicKey
		/// fails here with InvalidOperationException.
		/// </summary>
		private void CheckPrivateKey()
		{
			if (this._privateKey == null)
			{
				throw new InvalidOperationException("Private key not available.");
			}
		}

		/// <summary>
		/// Resolves the wrapper's OID through the library's OID table. An MLDsaAlgorithm built
		/// internally with an OID outside that table is rejected here with ArgumentException
		/// instead of failing later inside the signer.
		/// </summary>
		private static MLDsaParameters GetParameters(MLDsaAlgorithm algorithm)
		{
			if (algorithm == null)
			{
				throw new ArgumentNullException(nameof(algorithm));
			}

			if (!MLDsaParameters.ByOid.TryGetValue(algorithm.Id, out var parameters))
			{
				throw new ArgumentException("Unknown algorithm.", nameof(algorithm));
			}

			return parameters;
		}

		/// <summary>
		/// Generates a new ML-DSA key using the specified algorithm.
		/// </summary>
		public static MLDsa GenerateKey(MLDsaAlgorithm algorithm)
		{
			var parameters = GetParameters(algorithm);

			var generator = new MLDsaKeyPairGenerator();
			// A new SecureRandom is created for each call to supply the key generation randomness,
			// and nothing is cached between calls.
			generator.Init(new MLDsaKeyGenerationParameters(new SecureRandom(), parameters));

			AsymmetricCipherKeyPair pair = generator.GenerateKeyPair();
			return new MLDsa((MLDsaPublicKeyParameters)pair.Public, (MLDsaPrivateKeyParameters)pair.Private, parameters);
		}

		/// <summary>
		/// Imports ML-DSA private seed using the specified algorithm.
		/// </summary>
		public static MLDsa ImportPrivateSeed(MLDsaAlgorithm algorithm, byte[] privateKeySeed)
		{
			var parameters = GetParameters(algorithm);

			MLDsaPrivateKeyParameters privateKey = MLDsaPrivateKeyParameters.FromSeed(parameters, privateKeySeed);
			// The public key is derived from the private key, so an instance imported from a seed
			// can verify and export its public key without any separate input.
			return new MLDsa(privateKey.GetPublicKey(), privateKey, parameters);
		}

		/// <summary>
		/// Imports ML-DSA private key using the specified algorithm.
		/// </summary>
		public static MLDsa ImportPrivateKey(MLDsaAlgorithm algorithm, byte[] privateKey)
		{
			var parameters = GetParameters(algorithm);

			MLDsaPrivateKeyParameters privateKeyParameters = MLDsaPrivateKeyParameters.FromEncoding(parameters, privateKey);
			return new MLDsa(privateKeyParameters.GetPublicKey(), privateKeyParameters, parameters);
		}

		/// <summary>
		/// Imports ML-DSA public key using the specified algorithm.
		/// </summary>
		public static MLDsa ImportPublicKey(MLDsaAlgorithm algorithm, byte[] publicKey)
		{
			var parameters = GetParameters(algorithm);

			MLDsaPublicKeyParameters publicKeyParameters = MLDsaPublicKeyParameters.FromEncoding(parameters, publicKey);
			return new MLDsa(publicKeyParameters, null, parameters);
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
		/// Exports the private key.
		/// </summary>
		public byte[] ExportPrivateKey()
		{
			this.CheckDisposed();
			this.CheckPrivateKey();

			return _privateKey.GetEncoded();
		}

		/// <summary>
		/// Exports the private key as seed.
		/// </summary>
		public byte[] ExportPrivateSeed()
		{
			this.CheckDisposed();
			this.CheckPrivateKey();

			// Only private keys that carry a seed can be exported this way; keys without one can
			// still be exported through ExportPrivateKey.
			if (_privateKey.Seed == null)
			{
				throw new InvalidOperationException("Private key seed not available.");
			}

			return _privateKey.GetSeed();
		}

		/// <summary>
		/// Verifies the signature of the specified message.
		/// </summary>
		/// <param name="message">The messages that were signed.</param>
		/// <param name="signature">The signature to verify.</param>
		/// <param name="context">
		///   A context that was used when creating the signature.
		///   The context cannot be longer than 255 characters (bytes).
		/// </param>
		/// <exception cref="ArgumentNullException">
		///		<para>The <paramref name="message" /> is <see langword="null" />.</para>
		///		<para>-or-</para>
		///		<para>The <paramref name="signature" /> is <see langword="null" />.</para>
		///	</exception>
		/// <exception cref="ArgumentOutOfRangeException">
		///		<para>The <paramref name="context" /> is too long.</para>
		///	</exception>
		/// <exception cref="ObjectDisposedException">
		///		The instance has been disposed.
		/// </exception>
		public bool VerifyMessage(byte[] message, byte[] signature, byte[] context = null)
		{
			if (message == null)
			{
				throw new ArgumentNullException(nameof(message));
			}

			if (signature == null)
			{
				throw new ArgumentNullException(nameof(signature));
			}

			// The length check runs before the disposed check, so a bad argument is reported even
			// on a disposed instance. For example, a 256-byte context throws, while a 255-byte
			// context is accepted.
			if (context != null && context.Length > 255)
			{
				throw new ArgumentOutOfRangeException(nameof(context), "Context too long.");
			}

			this.CheckDisposed();

			// A null context and an empty context are treated alike: the bare public key is used,
			// with no ParametersWithContext wrapper.
			var parameters = (context == null || context.Length == 0)
				? (ICipherParameters)_publicKey
				: new ParametersWithContext(_publicKey, context);

			// A new verifier is built for each call, so calls on one instance share no signer
			// state.
			var verifier = new MLDsaSigner(_parameters, deterministic: true);
			verifier.Init(forSigning: false, parameters);

			verifier.BlockUpdate(message, 0, message.Length);
			bool result = verifier.VerifySignature(signature);
			verifier.Reset();

			return result;
		}

		/// <summary>
		/// Signs the specified message.
		/// </summary>
		/// <param name="message">The message to sign.</param>
		/// <param name="context">
		///   A context that will be used when creating the signature.
		///   The context cannot be longer than 255 characters (bytes).
		/// </param>
		/// <exception cref="ArgumentNullException">
		///		<para>The <paramref name="message" /> is <see langword="null" />.</para>
		///	</exception>
		/// <exception cref="ArgumentOutOfRangeException">
		///		<para>The <paramref name="context" /> is too long.</para>
		///	</exception>
		/// <exception cref="InvalidOperationException">
		///		The private key is not available.
		/// </exception>
		/// <exception cref="ObjectDisposedException">
		///		The instance has been disposed.
		/// </exception>
		public byte[] SignMessage(byte[] message, byte[] context = null)
		{
			if (message == null)
			{
				throw new ArgumentNullException(nameof(message));
			}

			if (context != null && context.Length > 255)
			{
				throw new ArgumentOutOfRangeException(nameof(context), "Context too long.");
			}

			this.CheckDisposed();
			this.CheckPrivateKey();

			// Uses the same context rule as VerifyMessage, so a signature made with an empty
			// context verifies with a null one, and the other way round.
			var parameters = (context == null || context.Length == 0)
				? (ICipherParameters)_privateKey
				: new ParametersWithContext(_privateKey, context);

			// Deterministic mode draws no randomness, so the same key, message and context give
			// the same signature each time.
			var signer = new MLDsaSigner(_parameters, deterministic: true);
			signer.Init(forSigning: true, parameters);

			signer.BlockUpdate(message, 0, message.Length);
			byte[] signature = signer.GenerateSignature();
			signer.Reset();

			return signature;
		}

		#endregion

		#region Creator API

		/// <summary>
		/// The string is looked up as a parameter-set name first and then as a dotted OID; if
		/// neither table knows it, null is returned instead of a factory.
		/// </summary>
		public static object Create(string algorithm)
		{
			if (!MLDsaParameters.ByName.TryGetValue(algorithm, out var parameters))
			{
				var oid = new DerObjectIdentifier(algorithm);
				if (!MLDsaParameters.ByOid.TryGetValue(oid, out parameters))
				{
					return null;
				}
			}

			var alg = new MLDsaAlgorithm(parameters.Oid);
			// The returned function maps a method name to a delegate bound to the resolved
			// algorithm. A null name yields the MLDsa type itself, and an unknown name throws
			// NotSupportedException.
			return new Func<string, object>(methodName =>
			{
				if (methodName == null)
				{
					return typeof(MLDsa);
				}

				switch (methodName)
				{
					case nameof(GenerateKey): return new Func<object>(() => GenerateKey(alg));
					case nameof(ImportPrivateSeed): return new Func<byte[], object>(source => ImportPrivateSeed(alg, source));
					case nameof(ImportPrivateKey): return new Func<byte[], object>(source => ImportPrivateKey(alg, source));
					case nameof(ImportPublicKey): return new Func<byte[], object>(source => ImportPublicKey(alg, source));
					case nameof(ExportPublicKey): return new Func<object, byte[]>(obj => AsMLDsa(obj).ExportPublicKey());
					case nameof(ExportPrivateKey): return new Func<object, byte[]>(obj => AsMLDsa(obj).ExportPrivateKey());
					case nameof(ExportPrivateSeed): return new Func<object, byte[]>(obj => AsMLDsa(obj).ExportPrivateSeed());
					// Instance delegates take the MLDsa as an untyped first argument, which
					// AsMLDsa checks. For example, the SignMessage delegate is called as (key,
					// message, context) and returns the signature bytes.
					case nameof(SignMessage): return new Func<object, byte[], byte[], byte[]>((obj, message, context) => AsMLDsa(obj).SignMessage(message, context));
					case nameof(VerifyMessage): return new Func<object, byte[], byte[], byte[], bool>((obj, message, signature, context) => AsMLDsa(obj).VerifyMessage(message, signature, context));
					case nameof(Dispose): return new Action<object>(obj => AsMLDsa(obj).Dispose());
				}

				throw new NotSupportedException("Method not supported.");
			});
		}

		#endregion

		/// <inheritdoc />
		public void Dispose()
		{
			// The flag is set first, so every later export, sign or verify call throws
			// ObjectDisposedException.
			_disposed = true;

			MLDsaPrivateKeyParameters p = _privateKey;
			if (p != null)
			{
				// Overwrites the private key's internal arrays in place, so the secret values held
				// by this key object are zeroed after disposal.
				Arrays.Clear(p.m_rho);
				Arrays.Clear(p.m_k);
				Arrays.Clear(p.m_tr);
				Arrays.Clear(p.m_s1);
				Arrays.Clear(p.m_s2);
				Arrays.Clear(p.m_t0);
				Arrays.Clear(p.m_t1);
				Arrays.Clear(p.m_seed);
			}
		}

		/// <summary>
		/// Casts an instance passed to a Create delegate back to MLDsa; null or any other type
		/// throws NotSupportedException.
		/// </summary>
		internal static MLDsa AsMLDsa(object obj) => (obj as MLDsa) ?? throw new NotSupportedException("Unsupported object type.");
	}
}
