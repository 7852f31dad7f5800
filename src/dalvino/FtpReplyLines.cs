/*
 * Collects the lines of an FTP reply and keeps a running length that counts two extra characters
 * per line for the line terminator; adding "abc" and "de" gives Count 2 and Length 9.
 */
using System.Collections;
using System.Collections.Generic;

namespace dalvino
{
	internal class FtpReplyLines : IEnumerable<string>, IEnumerable
	{
		private readonly List<string> lines = new List<string>();
		private int length;
		public int Length
		{
			get
			{
				return this.length;
			}
			private set
			{
				this.length = value;
			}
		}

		public int Count
		{
			get
			{
				return this.lines.Count;
			}
		}

		public string this[int lineIndex]
		{
			get
			{
				return this.lines[lineIndex];
			}
		}

		public void Add(string line)
		{
			this.lines.Add(line);
			// A null line throws here after it has already been stored in the list.
			this.Length += line.Length + 2;
		}

		public void AddFormat(string format, object arg0)
		{
			this.Add(StringHelper.Format(format, arg0));
		}

		public void AddFormat(string format, object arg0, object arg1)
		{
			this.Add(StringHelper.Format(format, arg0, arg1));
		}

		public void AddFormat(string format, object arg0, object arg1, object arg2)
		{
			this.Add(StringHelper.Format(format, arg0, arg1, arg2));
		}

		public void AddFormat(string format, params object[] args)
		{
			this.Add(StringHelper.FormatArray(format, args));
		}

		public void Clear()
		{
			this.lines.Clear();
			// Length is reset together with the lines, so it always matches the lines that are
			// held.
			this.Length = 0;
		}

		public IEnumerator<string> GetEnumerator()
		{
			return this.lines.GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return this.GetEnumerator();
		}
	}
}
