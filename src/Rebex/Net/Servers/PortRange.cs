using System;

namespace Rebex.Net.Servers
{
	/// <summary>
	/// Represents a range of TCP port numbers.
	/// </summary>
	public class PortRange
	{
		/// <summary>
		/// Initializes a new instance of this class.
		/// </summary>
		/// <param name="minPort">The first port of the range.</param>
		/// <param name="maxPort">The last port of the range.</param>
		public PortRange(int minPort, int maxPort)
		{
			if (minPort < 1 || minPort > 65535)
				throw new ArgumentOutOfRangeException("minPort", minPort, "Argument is out of range of valid values.");
			if (maxPort < minPort || maxPort > 65535)
				throw new ArgumentOutOfRangeException("maxPort", maxPort, "Argument is out of range of valid values.");

			MinPort = minPort;
			MaxPort = maxPort;
		}

		/// <summary>
		/// Gets the first port of the range.
		/// </summary>
		public int MinPort { get; private set; }

		/// <summary>
		/// Gets the last port of the range.
		/// </summary>
		public int MaxPort { get; private set; }
	}
}
