namespace Rebex.IO
{
	/// <summary>The checksum algorithms sorted from the fastest to the safest one.</summary>
	internal enum ChecksumAlgorithm
	{
		/// <summary>The CRC32 algorithm</summary>
		CRC32 = 9,

		/// <summary>The MD5 algorithm</summary>
		MD5 = 7,

		/// <summary>The SHA-1 algorithm</summary>
		SHA1 = 1,

		/// <summary>The SHA-224 algorithm</summary>
		SHA224 = 2,

		/// <summary>The SHA-256 algorithm</summary>
		SHA256 = 3,

		/// <summary>The SHA-384 algorithm</summary>
		SHA384 = 4,

		/// <summary>The SHA-512 algorithm</summary>
		SHA512 = 5,
	}
}
