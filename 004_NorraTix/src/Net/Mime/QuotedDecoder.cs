/*
 * Decodes quoted-printable text and writes the decoded bytes to an inner stream. The base class
 * hands each line to ProcessLine, which trims trailing blanks and soft-break markers. It then
 * turns each =XY escape into one byte and writes CRLF after a line that keeps its hard break.
 */
using System.IO;

namespace NorraTix.Net.Mime
{
	internal class QuotedDecoder : LineStream
	{
		public QuotedDecoder(Stream inner)
		{
			_inner = inner;
		}

		public override void Close()
		{
			// Setting _last before base.Close means a line handed over while closing is trimmed as
			// if it were terminated.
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

		protected override void ProcessLine(byte[] buffer, int offset, int count, bool terminated)
		{
			// Scanning back from the line end, spaces and tabs are dropped until a trailing '=' is
			// found; that '=' marks a soft break, so it is removed and no CRLF follows. For
			// example, "abc =" yields "abc " with no break.
			if(terminated || _last)
			{
				while(count > 0)
				{
					byte b = buffer[offset+count-1];
					if(b == '=')
					{	//	We've encounter a soft break
						count--;
						terminated = false;
						break;
					}

					if(b == 9 || b == 32)	//	9 == '\t', 32 == ' '
						count--;
					else
						break;
				}
			}

			int begin = 0;
			// Stopping two bytes early keeps buffer[i+2] inside the line; "=41" becomes byte 65,
			// while an '=' whose next two bytes give a negative DecodeHexDigit result is copied
			// unchanged.
			for(int i = offset; i < offset+count-2; i++)
			{
				if(buffer[i] == '=')
				{
					int b1 = MailHeaderUtil.DecodeHexDigit(buffer[i+1]);
					int b2 = MailHeaderUtil.DecodeHexDigit(buffer[i+2]);
					if(b1 >= 0 && b2 >= 0)
					{
						if(i > begin)
							_inner.Write(buffer, begin, i-begin);
						_inner.WriteByte((byte)(b1*16+b2));
						begin = i+3;
						i += 2;
					}
				}
			}

			_inner.Write(buffer, begin, offset+count-begin);

			if(terminated)
			{
				_inner.WriteByte(13);
				_inner.WriteByte(10);
			}
		}

		readonly Stream _inner;
		bool _last = false;
	}
}
