/*
 * Arguments of one shell command line: the raw text after the command name (RawText) and the words
 * split from it (Words). Words are separated by white space; single quotes keep text as is, double
 * quotes and backslashes work as in a POSIX shell.
 */
using System.Collections.Generic;
using System.Text;

namespace dalvino
{
	internal class CommandArguments
	{
		private readonly string raw;
		private readonly List<string> words;

		public CommandArguments(string rawArguments)
		{
			raw = rawArguments ?? string.Empty;
			words = new List<string>();
			int index = 0;
			string word;
			while ((word = NextWord(raw, ref index)) != null)
				words.Add(word);
		}

		public string RawText { get { return raw; } }

		public List<string> Words { get { return words; } }

		/// <summary>
		/// Splits a command line into the command name and its arguments; the name is null for a
		/// blank line.
		/// </summary>
		public static string Parse(string line, out CommandArguments arguments)
		{
			int index = 0;
			string command = NextWord(line, ref index);
			while (index < line.Length && char.IsWhiteSpace(line[index]))
				index++;
			arguments = new CommandArguments(line.Substring(index));
			return command;
		}

		private static string NextWord(string text, ref int index)
		{
			while (index < text.Length && char.IsWhiteSpace(text[index]))
				index++;
			if (index >= text.Length)
				return null;

			StringBuilder word = new StringBuilder();
			char quote = '\0';
			for (; index < text.Length; index++)
			{
				char c = text[index];
				if (quote == '\'')
				{
					if (c == '\'')
						quote = '\0';
					else
						word.Append(c);
				}
				else if (c == '\\' && index + 1 < text.Length && (quote == '\0' || "\"\\$`".IndexOf(text[index + 1]) >= 0))
				{
					word.Append(text[++index]);
				}
				else if (quote == '"')
				{
					if (c == '"')
						quote = '\0';
					else
						word.Append(c);
				}
				else if (c == '\'' || c == '"')
				{
					quote = c;
				}
				else if (char.IsWhiteSpace(c))
				{
					break;
				}
				else
				{
					word.Append(c);
				}
			}
			return word.ToString();
		}
	}
}
