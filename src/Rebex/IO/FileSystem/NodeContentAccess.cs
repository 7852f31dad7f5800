using System;

namespace Rebex.IO.FileSystem
{
	/// <summary>
	/// Specifies content access options when obtaining <see cref="FileNode"/> by calling a <see cref="M!:GetNode"/> method.
	/// </summary>
	/// <remarks>
	/// When passing <see cref="F:Rebex.IO.FileSystem.NodeContentAccess.ReadWrite"/> to a <see cref="M!:GetNode"/> method,
	/// the file will not be opened, but the node will provide all the file informations just like the file had
	/// been already opened for reading and writing.
	/// </remarks>
	[Flags]
	internal enum NodeContentAccess
	{
		/// <summary>
		/// Read.
		/// </summary>
		Read = 1,

		/// <summary>
		/// Write.
		/// </summary>
		Write = 2,

		/// <summary>
		/// Read-write.
		/// </summary>
		ReadWrite = 3
	}
}
