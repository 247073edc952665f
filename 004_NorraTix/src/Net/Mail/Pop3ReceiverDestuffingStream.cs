/*
 * Takes lines from Pop3ReceiverStream, removes the leading dot that stuffing adds, and writes the
 * rest to the inner stream with CRLF restored, keeping a count in Written. A line holding only a
 * dot sets EndSeen, and any later data sets IsBroken.
 */
using System.IO;

using NorraTix.Net.Mime.Util;

namespace NorraTix.Net.Mail
{
	/// <summary>
	/// Removes POP3 dot-stuffing from received lines and detects the terminating line.
	/// </summary>
	internal class Pop3ReceiverDestuffingStream : Pop3ReceiverStream
	{
		private bool _broken;
		private bool _endSeen;
		private bool _fixInvalidEndings;
		private readonly Stream _inner;
		/// <summary>
		/// Only a piece that starts a new line can carry the stuffing dot, because pieces after an
		/// unterminated one are continuations.
		/// </summary>
		private bool _lastTerminated = true;
		private long _written;

		public Pop3ReceiverDestuffingStream(Stream inner)
		{
			_inner = inner;
		}

		public override void Close()
		{
			base.Close();
			_inner.Close();
		}

		protected override void ProcessLine(byte[] buffer, int offset, int count, bool terminated)
		{
			if (_endSeen)
			{
				_broken = true;
			}
			if (_fixInvalidEndings)
			{
				// Each bare CR ends a line, so "ab\rcd" is handled as "ab" terminated and then
				// "cd" with the caller's flag.
				for (int i = 0; i < count; i++)
				{
					if (buffer[offset + i] == 13)
					{
						ProcessLine(buffer, offset, i, true);
						i++;
						offset += i;
						count -= i;
						if (count == 0)
						{
							return;
						}
						i = -1;
					}
				}
			}
			if ((_lastTerminated && (count > 0)) && (buffer[offset] == 46))
			{
				if (count == 1)
				{
					_endSeen = true;
					_broken = false;
					_lastTerminated = terminated;
					return;
				}
				// A doubled dot is reduced to one, so "..x" becomes ".x".
				offset++;
				count--;
			}
			_lastTerminated = terminated;
			_inner.Write(buffer, offset, count);
			_written += (long)count;
			if (terminated)
			{
				// The base class strips the line ending, so CRLF is written back here and counted.
				_inner.WriteByte((byte)'\x000d');
				_inner.WriteByte((byte)'\n');
				_written += 2;
			}
		}

		public void ResetEndSeen()
		{
			_endSeen = false;
		}
		public bool EndSeen
		{
			get{ return _endSeen;}
		}
		public bool FixInvalidEndings
		{
			get { return _fixInvalidEndings;}
			set { _fixInvalidEndings = value;}
		}
		public bool IsBroken
		{
			get { return _broken;}
		}
		public long Written
		{
			get {return _written;}
		}
	}
}
