using System;
using Rebex.Security.Cryptography;

namespace dalvino
{
	/// <summary>
	/// ML-KEM for the hybrid key exchanges, by algorithm identifier.
	/// </summary>
	internal static class MLKemHelper
	{
		private static MLKemAlgorithm GetAlgorithm(string oid)
		{
			switch (oid)
			{
				case "2.16.840.1.101.3.4.4.1":
					return MLKemAlgorithm.MLKem512;
				case "2.16.840.1.101.3.4.4.2":
					return MLKemAlgorithm.MLKem768;
				case "2.16.840.1.101.3.4.4.3":
					return MLKemAlgorithm.MLKem1024;
				default:
					throw new NotSupportedException("Unsupported ML-KEM algorithm.");
			}
		}

		/// <summary>Length of the encapsulation (public) key.</summary>
		public static int GetEncapsulationKeyLength(string oid)
		{
			switch (oid)
			{
				case "2.16.840.1.101.3.4.4.1":
					return 800;
				case "2.16.840.1.101.3.4.4.2":
					return 1184;
				case "2.16.840.1.101.3.4.4.3":
					return 1568;
				default:
					throw new NotSupportedException("Unsupported ML-KEM algorithm.");
			}
		}

		/// <summary>An encapsulator over the peer's encapsulation key.</summary>
		public static Encapsulator CreateEncapsulator(string oid, byte[] encapsulationKey)
		{
			return new Encapsulator(MLKem.ImportEncapsulationKey(GetAlgorithm(oid), encapsulationKey));
		}

		internal sealed class Encapsulator : IDisposable
		{
			private readonly MLKem kem;

			public Encapsulator(MLKem kem)
			{
				this.kem = kem;
			}

			/// <summary>Makes a ciphertext and the shared secret it carries.</summary>
			public void Encapsulate(out byte[] ciphertext, out byte[] sharedSecret)
			{
				kem.Encapsulate(out ciphertext, out sharedSecret);
			}

			public void Dispose()
			{
				kem.Dispose();
			}
		}
	}
}
