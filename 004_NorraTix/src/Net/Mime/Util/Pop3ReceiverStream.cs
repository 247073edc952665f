/*
 * An abstract write-only stream that cuts written bytes into lines and passes each line to
 * ProcessLine without its ending. CRLF or a bare LF ends a line with terminated set to true, while
 * a bare CR stays in the line as data. A line that reaches MaxLineLength is passed on in pieces
 * with terminated set to false. Close passes on any unfinished line.
 */
using System;
using System.IO;

namespace NorraTix.Net.Mime.Util
{

	/// <summary>
	/// Splits written data into lines and passes each line on for processing.
	/// </summary>
	internal abstract class Pop3ReceiverStream : Stream
	{
		public Pop3ReceiverStream() : this(65536) {}

		public Pop3ReceiverStream(int maxLineLength)
		{
			// Accepts 74 through 0x40000 bytes, and the parameterless constructor uses 65536.
			if (maxLineLength < 74 || maxLineLength > 0x40000)
			{
				throw new ArgumentOutOfRangeException("maxLineLength");
			}
			this._maxLineLength = maxLineLength;
		}

		private void Append(byte[] buffer, int index, int count)
		{
			if (count != 0)
			{
				// With a limit of 100, 90 bytes already buffered and 20 more written, 10 bytes
				// complete a 100-byte piece that is sent unterminated, and the other 10 bytes
				// start the next piece.
				if ((count + this._buffer.Length) < this._maxLineLength)
				{
					this._buffer.Write(buffer, index, count);
				}
				else
				{
					int num = this._maxLineLength - ((int)this._buffer.Length);
					this._buffer.Write(buffer, index, num);
					this.Process(false);
					this._buffer.Write(buffer, index + num, count - num);
				}
				// Remembered so that a CR ending this write can pair with an LF that starts the
				// next one.
				this._lastByte = buffer[(index + count) - 1];
			}
		}

		public override void Close()
		{
			// A buffer holding only a trailing CR is dropped instead of being passed on.
			if ((this._buffer.Length != 1L) || (this._buffer.GetBuffer()[0] != 13))
			{
				if (this._buffer.Length > 0L)
				{
					this.Process(false);
				}
			}
		}

		public override void Flush()
		{}

		private void Process(bool terminated)
		{
			this.ProcessLine(this._buffer.GetBuffer(), 0, (int)this._buffer.Length, terminated);
			this._buffer.SetLength(0L);
			this._lastByte = 0;
		}

		protected abstract void ProcessLine(byte[] buffer, int offset, int count, bool terminated);

		public override int Read(byte[] buffer, int offset, int count)
		{
			throw new NotSupportedException();
		}

		public override long Seek(long offset, SeekOrigin origin)
		{
			throw new NotSupportedException();
		}

		public override void SetLength(long v)
		{
			throw new NotSupportedException();
		}

		public override void Write(byte[] buffer, int index, int count)
		{
			if (count > 0)
			{
				// When the previous write ended in CR and this one starts with LF, the CR is cut
				// off and the buffered line is completed as terminated.
				if (this._lastByte == 13 && buffer[index] == 10 && this._buffer.Length > 0L)
				{
					this._buffer.SetLength(this._buffer.Length - 1L);
					this.Process(true);
					index++;
					count--;
				}

				int end = index + count;
				while (index < end)
				{
					int i = index;
					// An LF found before any CR ends the line by itself.
					while (buffer[i] != 13)
					{
						if (buffer[i] == 10)
						{
							this.Append(buffer, index, i - index);
							this.Process(true);
							index = i + 1;
						}
						i++;
						if (i >= end)
						{
							this.Append(buffer, index, end - index);
							return;
						}
					}
					i++;
					// A CR at the end of the data waits in the buffer until the next write shows
					// what follows it.
					if (i == end)
					{
						this.Append(buffer, index, end - index);
						return;
					}
					if (buffer[i] == 10)
					{
						this.Append(buffer, index, (i - index) - 1);
						this.Process(true);
					}
					else
					{
						// A bare CR is kept together with the byte after it.
						this.Append(buffer, index, (i - index) + 1);
					}
					index = i + 1;
				}
			}
		}

		public override bool CanRead
		{
			get {return false;}
		}
		public override bool CanSeek
		{
			get {return false;}
		}
		public override bool CanWrite
		{
			get {return true;}
		}
		public override long Length
		{
			get {throw new NotSupportedException();}
		}
		public int MaxLineLength
		{
			get {return this._maxLineLength;}
		}
		public override long Position
		{
			get {throw new NotSupportedException();}
			set {throw new NotSupportedException();}
		}


		readonly MemoryStream _buffer = new MemoryStream();
		byte _lastByte = (byte) '\0';
		readonly int _maxLineLength;
	}
}
