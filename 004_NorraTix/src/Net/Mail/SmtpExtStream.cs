/*
 * Wraps a stream for reading message data and can optionally double a dot that follows a line
 * feed, while tracking the last two bytes read. Bytes pushed past the caller's count by that
 * doubling are kept at the end of an internal 4096-byte buffer, and the next Read returns them
 * first. A one-byte lookahead lets IsEof turn true as soon as the inner stream is drained.
 */
using System;
using System.IO;

namespace NorraTix.Net.Mail {
	internal class SmtpExtStream {
		private readonly byte[] _buffer;
		private bool _isEof;
		private bool _eol;
		private readonly System.IO.Stream _inner;
		private int _last;
		private int _next;
		private int _offset;
		private readonly bool _isStuffing;

		public SmtpExtStream(System.IO.Stream inner, bool stuffing){

			this._inner = inner;
			this._buffer = new byte[4096];
			// _offset marks where the unread pushed-back bytes begin. A value equal to the buffer
			// length means nothing is pending, and each pushed byte moves it down by one.
			this._offset = this._buffer.Length;
			this._next = -1;
			this._isStuffing = stuffing;
		}

		public int Read(byte[] buffer, int offset, int count) {
			int read = 0;
			while (count > 0) {
				int local = 0;
				if (this._offset < this._buffer.Length) {
					local = Math.Min(this._buffer.Length - this._offset, count);
					System.Array.Copy(this._buffer, this._offset, buffer, offset, local);
					this._offset += local;
				}
				if ((local < count) && (this._next >= 0)) {
					buffer[offset + local] = (byte)this._next;
					this._next = -1;
					local++;
				}
				if (local < count) {
					// The inner read is capped by _offset, the free room in front of the unread
					// part of _buffer, which is where bytes displaced by stuffing are stored.
					int ic = Math.Min(count - local, this._offset);
					ic = this._inner.Read(buffer, offset + local, ic);
					if ((local == 0) && (ic == 0)) {
						this._isEof = true;
						return read;
					}
					local += ic;
				}
				if (this._isStuffing) {
					if (local > 1)
						this._last = ((this._last & 0xff) << 8) + buffer[(offset + local) - 2];
					this._last = ((this._last & 0xff) << 8) + buffer[(offset + local) - 1];
					for (int i = 0; i < local; i++) {
						switch (buffer[offset + i]) {
							case 13:
								{
									this._eol = false;
									continue;
								}
							case 10:
								{
									this._eol = true;
									continue;
								}
							case 46:
								{
									if (this._eol) {
										// Shifting the rest of the data right by one duplicates
										// this dot, and the final byte, which no longer fits
										// within count, is pushed back into _buffer. For example,
										// a, LF, dot, b becomes a, LF, dot, dot, with b saved for
										// the next Read.
										byte next = buffer[(offset + local) - 1];
										System.Array.Copy(buffer, offset + i, buffer, (offset + i) + 1, (local - i) - 1);
										this._offset--;
										this._buffer[this._offset] = next;
									}
									this._eol = false;
									continue;
								}
							default:
								{
									this._eol = false;
									continue;
								}
						}
					}
				}
				read += local;
				offset += local;
				count -= local;
			}
			if (this._next < 0)
				this._next = this._inner.ReadByte();
			if ((this._next < 0) && (this._offset >= this._buffer.Length))
				this._isEof = true;
			return read;
		}

		public bool IsEof {
			get {
				return this._isEof;
			}
		}

		public bool IsMissingCrLf {
			get {
				// True at end of data when the last two bytes read were not CR LF. For example,
				// data ending in x and LF gives 0x780a, which does not equal 0x0d0a.
				return this._isEof && (this._last != 0x0d0a);
			}
		}

		public System.IO.Stream InnerStream {
			get {
				return this._inner;
			}
		}
	}
}
