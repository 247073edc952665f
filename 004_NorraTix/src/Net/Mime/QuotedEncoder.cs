/*
 * Encodes bytes as quoted-printable onto an inner stream. In text mode the base class splits input
 * into lines, and ProcessLine escapes each unsafe byte and ends each terminated line with CRLF. In
 * binary mode every byte goes straight to Process, so line breaks are escaped too. _column tracks
 * the output line so soft breaks keep lines short.
 */
using System.IO;

namespace NorraTix.Net.Mime
{
	internal class QuotedEncoder : LineStream
	{
		public QuotedEncoder(Stream inner, bool binary, bool encodeProblematicSequences)
		{
			_inner = inner;
			_binary = binary;
			_encodeProblematicSequences = encodeProblematicSequences;
		}

		public override void Close()
		{
			_last = true;

			//	This will cause us not to leave a final
			//	partial line
			base.Close();
			_inner.Close();
		}

		public override void Flush()
		{
			_inner.Flush();
		}

		private static byte FormatHexDigit(int digit)
		{
			if (digit >= 10)
				return (byte)('A' + digit - 10);
			else
				return (byte)('0' + digit);
		}

		/// <summary>
		/// Printable ASCII from '!' to '~' except '='. This means every '=' becomes =3D, and space,
		/// tab, CR and LF are escaped unless ProcessLine overrides.
		/// </summary>
		private static bool IsSafeLiteral(byte c)
		{
			return c >= '!' && c <= '<' || c >= '>' && c <= '~';
		}

		/// <summary>
		/// A literal that would pass column 75, or an escape that would pass 75, starts a new line
		/// first, so a line with its trailing '=' is at most 76 characters. For example, an escape
		/// at column 72 reaches 75, and the next literal breaks.
		/// </summary>
		private void Process(byte b, bool safe)
		{
			if (safe)
			{
				if (_column >= 75)
				{
					_inner.Write(SoftBreak, 0, SoftBreak.Length);
					_column = 1;
				}
				else
					++_column;

				if (_encodeProblematicSequences && _column == 1)
				{
					//	'.' = 46; '-' = 45
					if (b == 'F' || b == '.' || b == '-')
					{
						//	For problematic sequences, like "F" at the beginning of a line, encode them
						//	even though they're safe literals.
						_triple[1] = FormatHexDigit(b >> 4);
						_triple[2] = FormatHexDigit(b & 15);
						_inner.Write(_triple, 0, 3);
						_column += 2;
						return;
					}
				}

				_inner.WriteByte(b);
			}
			else
			{
				if (_column >= 73)
				{
					_inner.Write(SoftBreak, 0, SoftBreak.Length);
					_column = 3;
				}
				else
					_column += 3;

				_triple[1] = FormatHexDigit(b >> 4);
				_triple[2] = FormatHexDigit(b & 15);
				_inner.Write(_triple, 0, 3);
			}
		}

		protected override void ProcessLine(byte[] buffer, int offset, int count, bool terminated)
		{
			for (int i = 0; i < count; ++i)
			{
				byte b = buffer[offset++];
				bool safeLit = IsSafeLiteral(b);
				// Only the last space or tab of a line ending here is escaped, so "a b \r\n"
				// becomes "a b=20" and CRLF.
				if (b == 32 || b == 9)  //	32 == ' ', 9 == '\t'
				{
					if (!terminated && !_last || i < count - 1)
						safeLit = true;
				}

				Process(b, safeLit);
			}

			if (terminated)
			{
				_inner.Write(HardBreak, 0, HardBreak.Length);
				_column = 0;
			}
		}

		/// <summary>
		/// Binary input bypasses line splitting, so CR and LF are written as =0D and =0A and no
		/// hard break is ever emitted.
		/// </summary>
		public override void Write(byte[] buffer, int offset, int count)
		{
			if (!_binary)
			{
				base.Write(buffer, offset, count);
				return;
			}

			while (count-- > 0)
			{
				byte b = buffer[offset++];
				Process(b, IsSafeLiteral(b));
			}
		}

		readonly Stream _inner;
		readonly bool _binary;
		readonly bool _encodeProblematicSequences;

		bool _last = false;
		int _column = 0;
		readonly byte[] _triple = new byte[3] { (byte)'=', 0, 0 };

		static readonly byte[] HardBreak = new byte[] { 13, 10 };
		static readonly byte[] SoftBreak = new byte[] { (byte)'=', 13, 10 };
	}
}
