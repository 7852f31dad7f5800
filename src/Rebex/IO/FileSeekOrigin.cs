namespace Rebex.IO
{
	/// <summary>
	/// Seek origin of a file server file (values as System.IO.SeekOrigin).
	/// </summary>
	internal enum FileSeekOrigin
	{
		Begin = 0,
		End = 2,
	}
}
