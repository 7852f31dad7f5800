/*
 * Builds FTP reply bytes. A single-line text gives "code text"; a text with line breaks, or an
 * FtpReplyLines with several lines, gives the multi-line form of RFC 959: "code-first",
 * the middle lines (a line that starts with a digit is indented by one space, so the client
 * cannot take it for the last line) and "code last".
 */
using System;
using System.Text;

namespace dalvino
{
	internal static class FtpReplyEncoder
	{
		public static ArraySegment<byte> Encode(string code, string text, Encoding encoding)
		{
			FtpReplyLines lines = new FtpReplyLines();
			foreach (string line in (text ?? "").Replace("\r\n", "\n").Split('\n'))
			{
				lines.Add(line);
			}
			return Encode(code, lines, encoding);
		}

		public static ArraySegment<byte> Encode(string code, FtpReplyLines lines, Encoding encoding)
		{
			StringBuilder sb = new StringBuilder(lines.Length + lines.Count * 5);
			int last = lines.Count - 1;
			for (int i = 0; i < last; i++)
			{
				string line = lines[i];
				if (i == 0)
				{
					sb.Append(code).Append('-');
				}
				else if (line.Length > 0 && char.IsDigit(line[0]))
				{
					sb.Append(' ');
				}
				sb.Append(line).Append("\r\n");
			}
			sb.Append(code).Append(' ').Append(last >= 0 ? lines[last] : "").Append("\r\n");
			byte[] bytes = encoding.GetBytes(sb.ToString());
			return new ArraySegment<byte>(bytes);
		}
	}
}
