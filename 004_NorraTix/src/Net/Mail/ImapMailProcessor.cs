/*
 * Holds a forward-only cursor over one response string. _p is the shared position, and each Read
 * method advances it past the token it consumes, so callers check IsEof and Current before
 * choosing a reader. Malformed input raises ImapException with InvalidResponse.
 */
using System;
using System.Text;

namespace NorraTix.Net.Mail
{
	internal class ImapMailProcessor
	{
		int _p;
		readonly string _src;

		public ImapMailProcessor(string source)
		{
			_src = source;
		}

		public void Next()
		{
			if (IsEof)
			{
				throw new ImapException("Unable to parse server response.", MailClientExceptionStatus.InvalidResponse);
			}
			_p ++;
		}

		/// <summary>
		/// Reads up to the next space, bracket or '{', or to the end of the string. For "FLAGS (",
		/// it returns "FLAGS" and leaves the cursor on the space.
		/// </summary>
		public string ReadAtomString()
		{
			char[] end = new char[] { ' ', ')', '{', '(' };
			int next = _src.IndexOfAny(end, _p);
			if (next < 0)
			{
				next = _src.Length;
			}
			string buf = _src.Substring(_p, next - _p);
			_p = next;
			return buf;
		}

		/// <summary>
		/// Reads digits only. -1 is passed as the fallback value, and ReadLiteral rejects it.
		/// </summary>
		private int ReadInt31()
		{
			int next;
			for (next = _p; next < _src.Length && Char.IsNumber(_src, next); next ++) 
			{
			}
			int val = ImapComUtil.ConvertToInt32(_src.Substring(_p, next - _p), -1);
			_p = next;
			return val;
		}

		/// <summary>
		/// Expects the cursor on '{' and requires digits followed by '}'. "{12}" returns 12 with
		/// the cursor just past '}'.
		/// </summary>
		public int ReadLiteral()
		{
			_p ++;
			if (_p >= _src.Length)
			{
				throw new ImapException("Unable to parse server response.", MailClientExceptionStatus.InvalidResponse);
			}
			int count = ReadInt31();
			if (_p >= _src.Length)
			{
				throw new ImapException("Unable to parse server response.", MailClientExceptionStatus.InvalidResponse);
			}
			if ((_src[_p]) != '}')
			{
				throw new ImapException("Unable to parse server response.", MailClientExceptionStatus.InvalidResponse);
			}
			_p ++;
			if (count < 0)
			{
				throw new ImapException("Unable to parse server response.", MailClientExceptionStatus.InvalidResponse);
			}
			return count;
		}

		/// <summary>
		/// A backslash copies the next character literally, so "a\"b" yields a"b. The cursor ends
		/// past the closing quote, and an unterminated string throws.
		/// </summary>
		public string ReadQuotedString()
		{
			int scanIndex = _p + 1;
			StringBuilder temp = new StringBuilder();
			for (;;)
			{
				if (scanIndex >= _src.Length)
				{
					throw new ImapException("Unable to parse server response.", MailClientExceptionStatus.InvalidResponse);
				}
				char ch = _src[scanIndex];
				if (ch == '"')
				{
					_p = scanIndex + 1;
					return temp.ToString();
				}
				if (ch != '\\')
				{
					temp.Append(_src[scanIndex]);
				}
				else
				{
					if (_src.Length <= scanIndex + 1)
					{
						throw new ImapException("Unable to parse server response.", MailClientExceptionStatus.InvalidResponse);
					}
					temp.Append(_src[scanIndex + 1]);
					scanIndex ++;
				}
				scanIndex ++;
			}
		}

		public void SkipSpaces()
		{
			if (_p < _src.Length)
			{
				while(_src[_p] == ' ')
				{
					_p ++;
					if (_p >= _src.Length)
					{
						return;
					}
				}
			}
		}

		/// <summary>
		/// Throws at end of input; check IsEof first.
		/// </summary>
		public char Current
		{
			get
			{
				return _src[_p];
			}
		}

		public bool IsEof
		{
			get
			{
				return (_p >= _src.Length)?true:false;
			}
		}
	}
}
