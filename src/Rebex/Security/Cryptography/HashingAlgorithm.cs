/*
 * Computes one-shot SHA-1/SHA-2 hashes or HMACs. The hash is fixed at construction, KeyMode may
 * change between calls, and HMAC mode needs SetKey first. Each ComputeHash builds and disposes a
 * fresh IncrementalHash, so calls share no running state. Dispose zeroes the held key copy.
 */
using System;
using System.Security.Cryptography;

namespace Rebex.Security.Cryptography
{
	/// <summary>
	/// A SHA-1/SHA-2 hash, or with KeyMode HMAC the HMAC of that hash under the key given to SetKey.
	/// </summary>
	internal class HashingAlgorithm : IDisposable
	{
		private readonly HashAlgorithmName name;
		private byte[] key;

		public HashingAlgorithmKeyMode KeyMode { get; set; }

		public HashingAlgorithm(HashingAlgorithmId id)
		{
			name = GetName(id);
		}

		public void SetKey(byte[] key)
		{
			// Cloned so that later changes to the caller's array don't alter the key, and so that
			// Dispose zeroes a copy this instance owns.
			this.key = (byte[])key.Clone();
		}

		public byte[] ComputeHash(byte[] data) => ComputeHash(data, 0, data.Length);

		public byte[] ComputeHash(byte[] data, int offset, int count)
		{
			if (KeyMode == HashingAlgorithmKeyMode.HMAC && key == null)
			{
				throw new InvalidOperationException("HMAC key not set.");
			}
			using (var hash = KeyMode == HashingAlgorithmKeyMode.HMAC ? IncrementalHash.CreateHMAC(name, key) : IncrementalHash.CreateHash(name))
			{
				hash.AppendData(data, offset, count);
				return hash.GetHashAndReset();
			}
		}

		public static byte[] ComputeHash(HashingAlgorithmId id, byte[] data)
		{
			using (var hash = new HashingAlgorithm(id))
			{
				return hash.ComputeHash(data);
			}
		}

		/// <summary>
		/// Any other id throws NotSupportedException; for an instance, that happens at
		/// construction.
		/// </summary>
		internal static HashAlgorithmName GetName(HashingAlgorithmId id)
		{
			switch (id)
			{
				case HashingAlgorithmId.SHA1: return HashAlgorithmName.SHA1;
				case HashingAlgorithmId.SHA256: return HashAlgorithmName.SHA256;
				case HashingAlgorithmId.SHA384: return HashAlgorithmName.SHA384;
				case HashingAlgorithmId.SHA512: return HashAlgorithmName.SHA512;
				default: throw new NotSupportedException("Unsupported hash algorithm.");
			}
		}

		public void Dispose()
		{
			if (key != null)
			{
				CryptographicOperations.ZeroMemory(key);
				key = null;
			}
		}
	}
}
