/*
 * Joins the ML-KEM and ML-DSA wrappers to the BouncyCastle.Cryptography package, which is
 * referenced under the alias BCPkg because the local Org.BouncyCastle files shadow some of its
 * names. Each type here keeps the name and the members the wrappers use and hands the work to the
 * package's type of the same name; the tables and the private key arrays that the package keeps
 * internal are reached through its public parameter sets and, for the arrays Dispose zeroes, by
 * reflection on the package's own fields.
 */
extern alias BCPkg;

using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Nist;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using Pkg = BCPkg::Org.BouncyCastle.Crypto;

namespace Org.BouncyCastle.Crypto
{
	/// <summary>
	/// Lets the wrappers hand any local parameters object to a package call: each implementation
	/// exposes the package object it wraps, which ParametersWithRandom, ParametersWithContext and
	/// the Init methods below unwrap.
	/// </summary>
	internal interface ICipherParameters
	{
		Pkg.ICipherParameters Package { get; }
	}

	/// <summary>
	/// Holds a generated pair as local wrappers; the generators below fill it, each side wrapping
	/// the package key of the matching type.
	/// </summary>
	internal class AsymmetricCipherKeyPair
	{
		public ICipherParameters Public { get; }
		public ICipherParameters Private { get; }

		public AsymmetricCipherKeyPair(ICipherParameters publicKey, ICipherParameters privateKey)
		{
			Public = publicKey;
			Private = privateKey;
		}
	}
}

namespace Org.BouncyCastle.Crypto.Parameters
{
	/// <summary>
	/// Base of the key and parameter wrappers that hold one package object of type T; the typed
	/// field serves wrapper code, while the explicit interface member gives the same object to code
	/// that sees only ICipherParameters.
	/// </summary>
	internal abstract class PackageParameters<T> : ICipherParameters where T : Pkg.ICipherParameters
	{
		internal readonly T Package;

		protected PackageParameters(T package)
		{
			Package = package;
		}

		/// <summary>
		/// Explicit, so the class keeps its typed field named Package while the interface still
		/// returns that object as the package's base type.
		/// </summary>
		Pkg.ICipherParameters ICipherParameters.Package => Package;

		// Reads a field or property the package keeps internal, without copying it.
		protected byte[] Internal(string name)
		{
			// Only instance members that are not public are searched, so a public member of the
			// same name is not found.
			const BindingFlags flags = BindingFlags.Instance | BindingFlags.NonPublic;
			// Tries a field first, then a property of that name, both on T itself, so private
			// members declared on a base type of T are not found; with neither, the result is
			// null, and a member holding something other than a byte array makes the cast throw.
			return (byte[])(typeof(T).GetField(name, flags)?.GetValue(Package) ?? typeof(T).GetProperty(name, flags)?.GetValue(Package));
		}
	}

	/// <summary>
	/// Pairs each package ML-KEM parameter set with its NIST object identifier, so a set can be
	/// looked up by package name or by OID.
	/// </summary>
	internal sealed class MLKemParameters
	{
		internal readonly Pkg.Parameters.MLKemParameters Package;
		public DerObjectIdentifier Oid { get; }

		private MLKemParameters(Pkg.Parameters.MLKemParameters package, DerObjectIdentifier oid)
		{
			Package = package;
			Oid = oid;
		}

		/// <summary>
		/// Must stay above ByName and ByOid: static field initializers run in textual order, and
		/// those two build their dictionaries from this array.
		/// </summary>
		private static readonly MLKemParameters[] All =
		{
			new MLKemParameters(Pkg.Parameters.MLKemParameters.ml_kem_512, NistObjectIdentifiers.id_alg_ml_kem_512),
			new MLKemParameters(Pkg.Parameters.MLKemParameters.ml_kem_768, NistObjectIdentifiers.id_alg_ml_kem_768),
			new MLKemParameters(Pkg.Parameters.MLKemParameters.ml_kem_1024, NistObjectIdentifiers.id_alg_ml_kem_1024),
		};

		/// <summary>
		/// ToDictionary throws on a repeated key, so two entries sharing a name or an OID would
		/// make the type's static initialization fail; an unknown key throws KeyNotFoundException
		/// on the indexer and returns false from TryGetValue.
		/// </summary>
		internal static readonly IDictionary<string, MLKemParameters> ByName = All.ToDictionary(p => p.Package.Name);
		internal static readonly IDictionary<DerObjectIdentifier, MLKemParameters> ByOid = All.ToDictionary(p => p.Oid);
	}

	/// <summary>
	/// Same lookup tables for ML-DSA: three plain sets and three whose names add SHA-512, each
	/// under its own OID.
	/// </summary>
	internal sealed class MLDsaParameters
	{
		internal readonly Pkg.Parameters.MLDsaParameters Package;
		public DerObjectIdentifier Oid { get; }

		private MLDsaParameters(Pkg.Parameters.MLDsaParameters package, DerObjectIdentifier oid)
		{
			Package = package;
			Oid = oid;
		}

		private static readonly MLDsaParameters[] All =
		{
			new MLDsaParameters(Pkg.Parameters.MLDsaParameters.ml_dsa_44, NistObjectIdentifiers.id_ml_dsa_44),
			new MLDsaParameters(Pkg.Parameters.MLDsaParameters.ml_dsa_65, NistObjectIdentifiers.id_ml_dsa_65),
			new MLDsaParameters(Pkg.Parameters.MLDsaParameters.ml_dsa_87, NistObjectIdentifiers.id_ml_dsa_87),
			new MLDsaParameters(Pkg.Parameters.MLDsaParameters.ml_dsa_44_with_sha512, NistObjectIdentifiers.id_hash_ml_dsa_44_with_sha512),
			new MLDsaParameters(Pkg.Parameters.MLDsaParameters.ml_dsa_65_with_sha512, NistObjectIdentifiers.id_hash_ml_dsa_65_with_sha512),
			new MLDsaParameters(Pkg.Parameters.MLDsaParameters.ml_dsa_87_with_sha512, NistObjectIdentifiers.id_hash_ml_dsa_87_with_sha512),
		};

		internal static readonly IDictionary<string, MLDsaParameters> ByName = All.ToDictionary(p => p.Package.Name);
		internal static readonly IDictionary<DerObjectIdentifier, MLDsaParameters> ByOid = All.ToDictionary(p => p.Oid);
	}

	/// <summary>
	/// FromEncoding decodes through the package with the chosen parameter set, and GetEncoded
	/// returns the package's encoding of the key.
	/// </summary>
	internal sealed class MLKemPublicKeyParameters : PackageParameters<Pkg.Parameters.MLKemPublicKeyParameters>
	{
		internal MLKemPublicKeyParameters(Pkg.Parameters.MLKemPublicKeyParameters package) : base(package) { }

		public static MLKemPublicKeyParameters FromEncoding(MLKemParameters parameters, byte[] encoding) =>
			new MLKemPublicKeyParameters(Pkg.Parameters.MLKemPublicKeyParameters.FromEncoding(parameters.Package, encoding));

		public byte[] GetEncoded() => Package.GetEncoded();
	}

	internal sealed class MLKemPrivateKeyParameters : PackageParameters<Pkg.Parameters.MLKemPrivateKeyParameters>
	{
		internal MLKemPrivateKeyParameters(Pkg.Parameters.MLKemPrivateKeyParameters package) : base(package) { }

		/// <summary>
		/// Reads the package's private seed field by reflection, so the caller gets the array the
		/// key holds and clearing it clears the key's seed; null when the package has no such
		/// field.
		/// </summary>
		internal byte[] Seed => Internal("m_seed");
	}

	internal sealed class MLDsaPublicKeyParameters : PackageParameters<Pkg.Parameters.MLDsaPublicKeyParameters>
	{
		internal MLDsaPublicKeyParameters(Pkg.Parameters.MLDsaPublicKeyParameters package) : base(package) { }

		public static MLDsaPublicKeyParameters FromEncoding(MLDsaParameters parameters, byte[] encoding) =>
			new MLDsaPublicKeyParameters(Pkg.Parameters.MLDsaPublicKeyParameters.FromEncoding(parameters.Package, encoding));

		public byte[] GetEncoded() => Package.GetEncoded();
	}

	internal sealed class MLDsaPrivateKeyParameters : PackageParameters<Pkg.Parameters.MLDsaPrivateKeyParameters>
	{
		internal MLDsaPrivateKeyParameters(Pkg.Parameters.MLDsaPrivateKeyParameters package) : base(package) { }

		public static MLDsaPrivateKeyParameters FromSeed(MLDsaParameters parameters, byte[] seed) =>
			new MLDsaPrivateKeyParameters(Pkg.Parameters.MLDsaPrivateKeyParameters.FromSeed(parameters.Package, seed));

		public static MLDsaPrivateKeyParameters FromEncoding(MLDsaParameters parameters, byte[] encoding) =>
			new MLDsaPrivateKeyParameters(Pkg.Parameters.MLDsaPrivateKeyParameters.FromEncoding(parameters.Package, encoding));

		/// <summary>
		/// Each call wraps the package's public key in a new local wrapper.
		/// </summary>
		public MLDsaPublicKeyParameters GetPublicKey() => new MLDsaPublicKeyParameters(Package.GetPublicKey());
		public byte[] GetEncoded() => Package.GetEncoded();
		/// <summary>
		/// GetSeed asks the package through its public method, while Seed and m_seed below both
		/// read the package field m_seed directly.
		/// </summary>
		public byte[] GetSeed() => Package.GetSeed();

		internal byte[] Seed => Internal("m_seed");
		/// <summary>
		/// Each name comes from nameof, so the property's own name is the field looked up; renaming
		/// one of these properties would make it read null.
		/// </summary>
		internal byte[] m_rho => Internal(nameof(m_rho));
		internal byte[] m_k => Internal(nameof(m_k));
		internal byte[] m_tr => Internal(nameof(m_tr));
		internal byte[] m_s1 => Internal(nameof(m_s1));
		internal byte[] m_s2 => Internal(nameof(m_s2));
		internal byte[] m_t0 => Internal(nameof(m_t0));
		internal byte[] m_t1 => Internal(nameof(m_t1));
		internal byte[] m_seed => Internal(nameof(m_seed));
	}

	/// <summary>
	/// Built from a local SecureRandom and parameter set and given to MLKemKeyPairGenerator.Init,
	/// which passes only the package object on.
	/// </summary>
	internal sealed class MLKemKeyGenerationParameters
	{
		internal readonly Pkg.Parameters.MLKemKeyGenerationParameters Package;

		public MLKemKeyGenerationParameters(SecureRandom random, MLKemParameters parameters)
		{
			Package = new Pkg.Parameters.MLKemKeyGenerationParameters(random.Package, parameters.Package);
		}
	}

	internal sealed class MLDsaKeyGenerationParameters
	{
		internal readonly Pkg.Parameters.MLDsaKeyGenerationParameters Package;

		public MLDsaKeyGenerationParameters(SecureRandom random, MLDsaParameters parameters)
		{
			Package = new Pkg.Parameters.MLDsaKeyGenerationParameters(random.Package, parameters.Package);
		}
	}

	/// <summary>
	/// Wraps any local parameters with a random source; the inner object is unwrapped through
	/// ICipherParameters, so it may be a key or another wrapper such as ParametersWithContext.
	/// </summary>
	internal sealed class ParametersWithRandom : PackageParameters<Pkg.Parameters.ParametersWithRandom>
	{
		public ParametersWithRandom(ICipherParameters parameters, SecureRandom random)
			: base(new Pkg.Parameters.ParametersWithRandom(parameters.Package, random.Package)) { }
	}

	/// <summary>
	/// Pairs parameters with a context byte array, which is handed to the package as given.
	/// </summary>
	internal sealed class ParametersWithContext : PackageParameters<Pkg.Parameters.ParametersWithContext>
	{
		public ParametersWithContext(ICipherParameters parameters, byte[] context)
			: base(new Pkg.Parameters.ParametersWithContext(parameters.Package, context)) { }
	}
}

namespace Org.BouncyCastle.Crypto.Generators
{
	/// <summary>
	/// Each instance owns one package generator; GenerateKeyPair casts the package pair's halves to
	/// the ML-KEM key types and wraps them, so a pair of any other type makes the cast throw.
	/// </summary>
	internal sealed class MLKemKeyPairGenerator
	{
		private readonly Pkg.Generators.MLKemKeyPairGenerator generator = new Pkg.Generators.MLKemKeyPairGenerator();

		public void Init(MLKemKeyGenerationParameters parameters) => generator.Init(parameters.Package);

		public AsymmetricCipherKeyPair GenerateKeyPair()
		{
			var pair = generator.GenerateKeyPair();
			return new AsymmetricCipherKeyPair(
				new MLKemPublicKeyParameters((Pkg.Parameters.MLKemPublicKeyParameters)pair.Public),
				new MLKemPrivateKeyParameters((Pkg.Parameters.MLKemPrivateKeyParameters)pair.Private));
		}
	}

	/// <summary>
	/// Same as the ML-KEM generator, for ML-DSA keys.
	/// </summary>
	internal sealed class MLDsaKeyPairGenerator
	{
		private readonly Pkg.Generators.MLDsaKeyPairGenerator generator = new Pkg.Generators.MLDsaKeyPairGenerator();

		public void Init(MLDsaKeyGenerationParameters parameters) => generator.Init(parameters.Package);

		public AsymmetricCipherKeyPair GenerateKeyPair()
		{
			var pair = generator.GenerateKeyPair();
			return new AsymmetricCipherKeyPair(
				new MLDsaPublicKeyParameters((Pkg.Parameters.MLDsaPublicKeyParameters)pair.Public),
				new MLDsaPrivateKeyParameters((Pkg.Parameters.MLDsaPrivateKeyParameters)pair.Private));
		}
	}
}

namespace Org.BouncyCastle.Crypto.Kems
{
	/// <summary>
	/// Built for one parameter set; Init takes a wrapped key, and Encapsulate writes the ciphertext
	/// and the shared secret into caller buffers that EncapsulationLength and SecretLength size.
	/// </summary>
	internal sealed class MLKemEncapsulator
	{
		private readonly Pkg.Kems.MLKemEncapsulator encapsulator;

		public MLKemEncapsulator(MLKemParameters parameters)
		{
			encapsulator = new Pkg.Kems.MLKemEncapsulator(parameters.Package);
		}

		public int EncapsulationLength => encapsulator.EncapsulationLength;
		public int SecretLength => encapsulator.SecretLength;

		public void Init(ICipherParameters parameters) => encapsulator.Init(parameters.Package);

		public void Encapsulate(byte[] encBuf, int encOff, int encLen, byte[] secBuf, int secOff, int secLen) =>
			encapsulator.Encapsulate(encBuf, encOff, encLen, secBuf, secOff, secLen);
	}

	/// <summary>
	/// The receiving side: Init takes a wrapped key, and Decapsulate reads the ciphertext and
	/// writes a secret of SecretLength bytes.
	/// </summary>
	internal sealed class MLKemDecapsulator
	{
		private readonly Pkg.Kems.MLKemDecapsulator decapsulator;

		public MLKemDecapsulator(MLKemParameters parameters)
		{
			decapsulator = new Pkg.Kems.MLKemDecapsulator(parameters.Package);
		}

		public int SecretLength => decapsulator.SecretLength;

		public void Init(ICipherParameters parameters) => decapsulator.Init(parameters.Package);

		public void Decapsulate(byte[] encBuf, int encOff, int encLen, byte[] secBuf, int secOff, int secLen) =>
			decapsulator.Decapsulate(encBuf, encOff, encLen, secBuf, secOff, secLen);
	}
}

namespace Org.BouncyCastle.Crypto.Signers
{
	/// <summary>
	/// The deterministic flag goes to the package as given; Init unwraps the key or a wrapper
	/// around it, and the message is fed through BlockUpdate before GenerateSignature or
	/// VerifySignature, with Reset clearing the fed data.
	/// </summary>
	internal sealed class MLDsaSigner
	{
		private readonly Pkg.Signers.MLDsaSigner signer;

		public MLDsaSigner(MLDsaParameters parameters, bool deterministic)
		{
			signer = new Pkg.Signers.MLDsaSigner(parameters.Package, deterministic);
		}

		public void Init(bool forSigning, ICipherParameters parameters) => signer.Init(forSigning, parameters.Package);
		public void BlockUpdate(byte[] input, int inOff, int inLen) => signer.BlockUpdate(input, inOff, inLen);
		public byte[] GenerateSignature() => signer.GenerateSignature();
		public bool VerifySignature(byte[] signature) => signer.VerifySignature(signature);
		public void Reset() => signer.Reset();
	}
}

namespace Org.BouncyCastle.Security
{
	/// <summary>
	/// Each instance creates its own package random generator; the wrappers that take a
	/// SecureRandom pass on only this field.
	/// </summary>
	internal sealed class SecureRandom
	{
		internal readonly BCPkg::Org.BouncyCastle.Security.SecureRandom Package = new BCPkg::Org.BouncyCastle.Security.SecureRandom();
	}
}

namespace Org.BouncyCastle.Utilities
{
	internal static class Arrays
	{
		/// <summary>
		/// Zeroes the whole array in place; null is ignored, so it can take the result of a
		/// reflection read that found no field.
		/// </summary>
		public static void Clear(byte[] data)
		{
			if (data != null)
			{
				System.Array.Clear(data, 0, data.Length);
			}
		}
	}
}
