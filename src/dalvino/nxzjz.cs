namespace dalvino
{
	/// <summary>
	/// Key-exchange message numbers (RFC 4253, RFC 4419, RFC 5656). 30 and 31 are shared by the
	/// plain, elliptic and hybrid exchanges and by the old group-exchange request.
	/// </summary>
	internal enum nxzjz
	{
		/// <summary>KEXDH_INIT, KEX_ECDH_INIT, KEX_HYBRID_INIT or KEX_DH_GEX_REQUEST_OLD.</summary>
		puxwe = 30,

		/// <summary>KEXDH_REPLY or KEX_DH_GEX_GROUP.</summary>
		oyizu = 31,

		/// <summary>KEX_DH_GEX_INIT.</summary>
		bwlpu = 32,

		/// <summary>KEX_DH_GEX_REPLY.</summary>
		GexReply = 33,

		/// <summary>KEX_DH_GEX_REQUEST.</summary>
		tpxgs = 34,

		/// <summary>
		/// A group request form with its own group reply. No number on the wire maps to it, so it
		/// lies outside the byte range.
		/// </summary>
		kjsta = 0x100 + 34,

		qghlo = 0x100 + 31,
	}
}
