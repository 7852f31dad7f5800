using System;

namespace dalvino
{
	/// <summary>
	/// Marks a field; carries no data.
	/// </summary>
	[AttributeUsage(AttributeTargets.Field)]
	internal sealed class ttxriAttribute : Attribute
	{
	}
}
