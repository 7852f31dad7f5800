/*
 * Names an ML-KEM parameter set by its NIST object identifier and offers three shared instances.
 * Equality and hashing depend only on that identifier. So an instance built internally from the
 * same OID, as MLKem.Create does, equals the matching static instance and hashes alike.
 */
using System;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Nist;

namespace Rebex.Security.Cryptography
{
	/// <summary>
	/// Represents an ML-KEM algorithm.
	/// </summary>
	internal sealed class MLKemAlgorithm : IEquatable<MLKemAlgorithm>
	{
		private static readonly MLKemAlgorithm _mlKem512 = new MLKemAlgorithm(NistObjectIdentifiers.id_alg_ml_kem_512);
		private static readonly MLKemAlgorithm _mlKem768 = new MLKemAlgorithm(NistObjectIdentifiers.id_alg_ml_kem_768);
		private static readonly MLKemAlgorithm _mlKem1024 = new MLKemAlgorithm(NistObjectIdentifiers.id_alg_ml_kem_1024);

		/// <summary>
		/// Represents algorithm ML-KEM-512.
		/// </summary>
		public static MLKemAlgorithm MLKem512 => _mlKem512;

		/// <summary>
		/// Represents algorithm ML-KEM-768.
		/// </summary>
		public static MLKemAlgorithm MLKem768 => _mlKem768;

		/// <summary>
		/// Represents algorithm ML-KEM-1024.
		/// </summary>
		public static MLKemAlgorithm MLKem1024 => _mlKem1024;

		private readonly DerObjectIdentifier _id;

		/// <summary>
		/// MLKem uses this identifier to find the library parameters in the OID table.
		/// </summary>
		internal DerObjectIdentifier Id => _id;

		internal MLKemAlgorithm(DerObjectIdentifier id)
		{
			_id = id;
		}

		bool IEquatable<MLKemAlgorithm>.Equals(MLKemAlgorithm other) => Equals(other);

		/// <summary>
		/// Indicates whether this instance and a specified object are equal.
		/// </summary>
		public override bool Equals(object obj) => Equals(obj as MLKemAlgorithm);

		/// <summary>
		/// Compares by OID, not by reference; a null argument, or one that is not an
		/// MLKemAlgorithm, gives false.
		/// </summary>
		private bool Equals(MLKemAlgorithm other)
		{
			if (other == null)
			{
				return false;
			}

			return _id.Equals(other._id);
		}

		/// <summary>
		/// Returns the hash code for this instance.
		/// </summary>
		public override int GetHashCode() => _id.GetHashCode();

		/// <summary>
		/// Returns a string that represents the current object.
		/// </summary>
		public override string ToString() => _id.Oid;
	}
}
