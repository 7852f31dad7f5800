using System.Text;

namespace Rebex
{
	/// <summary>
	/// Text encodings, including the code pages .NET provides only through its provider.
	/// </summary>
	internal static class EncodingTools
	{
		static EncodingTools()
		{
			Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
		}

		/// <summary>UTF-8 without a byte order mark.</summary>
		public static readonly Encoding UTF8 = new UTF8Encoding(false);

		public static Encoding Default
		{
			get { return UTF8; }
		}

		public static Encoding GetEncoding(string name)
		{
			return Encoding.GetEncoding(name);
		}

		public static bool IsSingleByte(Encoding encoding)
		{
			return encoding.IsSingleByte;
		}

		public static bool IsUtf8(Encoding encoding)
		{
			return encoding.CodePage == 65001;
		}
	}
}
