namespace Rebex.Security.Cryptography
{
	/// <summary>
	/// An object identifier in dotted form, such as a GSSAPI mechanism.
	/// </summary>
	internal class ObjectIdentifier
	{
		public string Value { get; }

		public ObjectIdentifier(string value)
		{
			Value = value;
		}

		public override string ToString() => Value;
	}
}
