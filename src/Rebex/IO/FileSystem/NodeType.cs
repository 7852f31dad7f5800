using System;

namespace Rebex.IO.FileSystem
{
	/// <summary>
	/// Defines <see cref="Node"/> types.
	/// </summary>
	[Flags]
	internal enum NodeType
	{
		/// <summary>
		/// No node.
		/// </summary>
		None = 0x0,

		/// <summary>
		/// File node.
		/// </summary>
		File = 0x2,

		/// <summary>
		/// Diretory node.
		/// </summary>
		Directory = 0x4,

		/// <summary>
		/// Link node.
		/// </summary>
		Link = 0x8,

		/// <summary>
		/// All nodes.
		/// </summary>
		All = -1,
	}
}
