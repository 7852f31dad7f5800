/*
 * Names an ML-DSA parameter set by its NIST object identifier and offers three shared instances.
 * Equality and hashing depend only on that identifier. So an instance built internally from the
 * same OID, as MLDsa.Create does, equals the matching static instance and hashes alike.
 */
using System;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Nist;

namespace Rebex.Security.Cryptography
{
	/// <summary>
	/// Represents an ML-DSA algorithm.
	/// </summary>
	internal sealed class MLDsaAlgorithm : IEquatable<MLDsaAlgorithm>
	{
		private static readonly MLDsaAlgorithm _mlDsa44 = new MLDsaAlgorithm(NistObjectIdentifiers.id_ml_dsa_44);
		private static readonly MLDsaAlgorithm _mlDsa65 = new MLDsaAlgorithm(NistObjectIdentifiers.id_ml_dsa_65);
		private static readonly MLDsaAlgorithm _mlDsa87 = new MLDsaAlgorithm(NistObjectIdentifiers.id_ml_dsa_87);

		/// <summary>
		/// Represents algorithm ML-DSA44.
		/// </summary>
		public static MLDsaAlgorithm MLDsa44 => _mlDsa44;

		/// <summary>
		/// Represents algorithm ML-DSA65.
		/// </summary>
		public static MLDsaAlgorithm MLDsa65 => _mlDsa65;

		/// <summary>
		/// Represents algorithm ML-DSA87.
		/// </summary>
		public static MLDsaAlgorithm MLDsa87 => _mlDsa87;
		
		private readonly DerObjectIdentifier _id;

		/// <summary>
		/// MLDsa uses this identifier to find the library parameters in the OID table.
		/// </summary>
		internal DerObjectIdentifier Id => _id;

		internal MLDsaAlgorithm(DerObjectIdentifier id)
		{
			_id = id;
		}

		bool IEquatable<MLDsaAlgorithm>.Equals(MLDsaAlgorithm other) => Equals(other);

		/// <summary>
		/// Indicates whether this instance and a specified object are equal.
		/// </summary>
		public override bool Equals(object obj) => Equals(obj as MLDsaAlgorithm);

		/// <summary>
		/// Compares by OID, not by reference; a null argument, or one that is not an
		/// MLDsaAlgorithm, gives false.
		/// </summary>
		private bool Equals(MLDsaAlgorithm other)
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
