namespace dalvino
{
	/// <summary>
	/// Key-exchange message numbers (RFC 4253, RFC 4419, RFC 5656). 30 and 31 are shared by the
	/// plain, elliptic and hybrid exchanges and by the old group-exchange request.
	/// </summary>
	internal enum KexMessageNumber
	{
		/// <summary>KEXDH_INIT, KEX_ECDH_INIT, KEX_HYBRID_INIT or KEX_DH_GEX_REQUEST_OLD.</summary>
		DhInit = 30,

		/// <summary>KEXDH_REPLY or KEX_DH_GEX_GROUP.</summary>
		DhReply = 31,

		/// <summary>KEX_DH_GEX_INIT.</summary>
		GexInit = 32,

		/// <summary>KEX_DH_GEX_REPLY.</summary>
		GexReply = 33,

		/// <summary>KEX_DH_GEX_REQUEST.</summary>
		GexRequest = 34,

		/// <summary>
		/// A group request form with its own group reply. No number on the wire maps to it, so it
		/// lies outside the byte range.
		/// </summary>
		GexRequestVariant = 0x100 + 34,

		GexGroupVariant = 0x100 + 31,
	}
}
