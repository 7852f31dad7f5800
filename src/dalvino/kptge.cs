namespace dalvino
{
	/// <summary>
	/// Group-exchange request (RFC 4419): min, n, max; the old form carries n only.
	/// </summary>
	internal class kptge
	{
		/// <summary>Minimal size in bits.</summary>
		public int gijzp { get; }

		/// <summary>Preferred size in bits.</summary>
		public int jiwtq { get; }

		/// <summary>Maximal size in bits.</summary>
		public int lpwpt { get; }

		/// <summary>True for the old form (n only).</summary>
		public bool cnkrm { get; }

		public kptge(knhvf packet, nxzjz type)
		{
			if (type == nxzjz.puxwe)
			{
				cnkrm = true;
				jiwtq = packet.slwwt();
				// The old form carries no bounds; the usual group-exchange limits stand in.
				gijzp = 1024;
				lpwpt = 8192;
			}
			else
			{
				gijzp = packet.slwwt();
				jiwtq = packet.slwwt();
				lpwpt = packet.slwwt();
			}
		}
	}
}
