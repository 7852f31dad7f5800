namespace Rebex.Net
{
	/// <summary>
	/// Parameters of a TLS connection.
	/// </summary>
	public class TlsParameters
	{
		/// <summary>
		/// Initializes a new instance of this class.
		/// </summary>
		public TlsParameters()
		{
			Version = TlsVersion.Any;
		}

		/// <summary>
		/// Gets or sets the end of the connection these parameters describe.
		/// </summary>
		public TlsConnectionEnd Entity { get; set; }

		/// <summary>
		/// Gets or sets the allowed TLS versions.
		/// </summary>
		public TlsVersion Version { get; set; }

		/// <summary>
		/// Gets or sets the TLS options.
		/// </summary>
		public TlsOptions Options { get; set; }

		/// <summary>
		/// Creates a copy of these parameters.
		/// </summary>
		public TlsParameters Clone()
		{
			return (TlsParameters)MemberwiseClone();
		}
	}
}
