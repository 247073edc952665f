/*
 * Two write-only stream adapters convert Base64 on its way to an inner stream. The decoder keeps
 * only Base64 alphabet characters from the bytes written to it, gathers them in a 1024-char
 * buffer, and decodes each full buffer into the inner stream. The encoder cuts the written bytes
 * into 57-byte chunks and writes each chunk as one encoded line of 76 characters followed by CRLF.
 * Both hold back a partial block until Close, so Close must be called or the tail of the data is
 * lost. Neither adapter supports reading or seeking.
 */
using System;
using System.IO;
using System.Text;

namespace NorraTix.Net.Mime {
	internal
	class Base64Decoder : Stream {
		private readonly Stream _inner;
		private readonly char[] _buffer = new char[1024];
		private int             _offset;

		public Base64Decoder(Stream inner) {
			if (inner == null)
				throw new ArgumentNullException("inner");

			_inner = inner;
		}

		public override void Close() {
			Decode();
			_inner.Close();
		}

		private void Decode() {
			if (_offset != 0) {
				// Fix base 64 encoded data.
				int r = 4 - _offset % 4;
				if ( r < 4 ) {
					// A single leftover character cannot form a byte, so a filler character is
					// added first, for example 5 chars become 6 and then 8 with two '='.
					if ( r == 3 ) {
						// Last equal sign is missing.
						_buffer[_offset] = 'M';
						++_offset;
						// Adjust remaining.
						r = 2;
					}
					// Add remaining equal signs.
					for ( int i = 0; i < r; ++i )
							_buffer[_offset + i] = '=';
					// Adjust buffer offset.
					_offset += r;
				}

				byte[] decodedBytes;
				try {
					decodedBytes = Convert.FromBase64CharArray(_buffer, 0, _offset);
					}
				catch ( FormatException fe ) {
					// Turns the framework's FormatException into a MimeException with parser-error
					// status and keeps the original as the inner exception.
					throw new MimeException("Base64 decoding error.", MimeExceptionStatus.MessageParserError, fe );
					}

				_inner.Write(decodedBytes, 0, decodedBytes.Length);

				// Resets the buffer so that later writes fill it from the start.
				_offset = 0;
				}
		}

		public
		override void Flush() {
		}

		private
		static bool IsValid(byte c) {
			return
				(c >= '0' && c <= '9') ||
				(c >= 'A' && c <= 'Z') ||
				(c >= 'a' && c <= 'z') ||
				(c == '+' || c == '/');
			}

		private
		static bool IsWhitespace(byte c) {
			switch ( (char)c ) {
				case '\r':
				case '\n':
				case '\t':
				case ' ':
				case '!':
					return true;
				default:
					return false;
				}
		}

		public override int Read(byte[] buffer, int offset, int count) {
			throw new NotSupportedException();
		}

		public
		override long Seek(long offset, SeekOrigin origin) {
			throw new NotSupportedException();
		}

		public override void SetLength(long v) {
			throw new NotSupportedException();
		}

		public override void Write(byte[] buffer, int offset, int count) {
			while ( count > 0 ) {
				byte c = buffer[offset];
				++offset;
				--count;

				// Every '=' is dropped because Decode works out the padding itself, and any byte
				// outside the alphabet is skipped silently.
				if ( IsWhitespace(c) || c == '=' || !IsValid(c) )
					continue;

				_buffer[_offset] = (char)c;
				++_offset;

				// A full 1024-char buffer is a multiple of 4, so it decodes to 768 bytes with no
				// padding.
				if ( _offset >= _buffer.Length )
					Decode();
				}
		}

		public override bool CanRead {
			get {
				return false;
			}
		}

		public override bool CanSeek {
			get {
				return false;
			}
		}

		public override bool CanWrite {
			get {
				return true;
			}
		}

		public override long Length {
			get {
				throw new NotSupportedException();
			}
		}

		public override long Position {
			get {
				throw new NotSupportedException();
			}
			set {
				throw new NotSupportedException();
			}
		}
	}

	// 57 chars per line to make 76 char lines max after encoding.
	// Output MIME: Each line has a CRLF.
	internal
	class Base64Encoder : Stream {
		public static readonly byte[] CRLF = new byte[] { (byte)'\r', (byte)'\n' };
		
		private readonly byte[]	_incoming;
		private          int	_incomingCount;
		private readonly Stream	_inner;

		public Base64Encoder(Stream inner) {
			if ( inner == null )
				throw new ArgumentNullException("inner");

			_inner = inner;
			// 57 input bytes encode to exactly 76 Base64 characters, one full MIME line.
			_incoming = new byte[57];
			}

		public override void Close() {
			// A partial chunk goes out as a shorter final line, and ToBase64String adds its
			// padding.
			if ( _incomingCount > 0 )
				Pass();

			_inner.Close();
			}

		private void DoPass(byte[] buffer, int offset, int count) {
			string s = Convert.ToBase64String(buffer, offset, count);
			byte[] bytes = Encoding.ASCII.GetBytes(s);

			_inner.Write(bytes, 0, bytes.Length);
			_inner.Write(CRLF, 0, CRLF.Length);
			}
		
		public
		override void Flush() {
			_inner.Flush();
		}

		private void Pass() {
			// The count is cleared before encoding so that the chunk is never emitted twice.
			int cnt = _incomingCount;
			_incomingCount = 0;

			DoPass(_incoming, 0, cnt);
			}

		public override int Read(byte[] buffer, int offset, int count) {
			throw new NotSupportedException();
		}

		public
		override long Seek(long offset, SeekOrigin origin) {
			throw new NotSupportedException();
		}

		public override void SetLength(long v) {
			throw new NotSupportedException();
		}

		// 'count' is one char per byte.
		public override void Write(byte[] buffer, int offset, int count) {
			// If buffered, first fill up buffer.
			if ( _incomingCount > 0 ) {
				// Tops up a partial chunk first, for example 50 buffered bytes plus a write of 20
				// copies 7, emits the chunk, and leaves 13 for the loop below.
				int cnt = _incoming.Length - _incomingCount;		// Remaining in incoming buffer.
				if ( count < cnt )
					cnt = count;									// Use all incoming bytes.

				// Put into buffer.
				Array.Copy(buffer, offset, _incoming, _incomingCount, cnt);
				_incomingCount	+= cnt;								// Added to buffer.
				offset			+= cnt;								// Remove from incoming.
				count			-= cnt;								// Remove from incoming.

				if ( _incomingCount == _incoming.Length )
					Pass();
				}

			// Full chunks are encoded straight from the caller's array without being copied.
			while ( count >= _incoming.Length ) {
				DoPass(buffer, offset, _incoming.Length);
				offset	+= _incoming.Length;
				count	-= _incoming.Length;
				}

			// Incrementally remaining for next call.
			if ( count > 0 ) {
				// The buffer is always empty here, because the top-up step either used up the
				// whole write or filled the chunk and emitted it.
				Array.Copy(buffer, offset, _incoming, 0, count);
				_incomingCount = count;
				}
		}

		public override bool CanRead {
			get {
				return false;
			}
		}

		public override bool CanSeek {
			get {
				return false;
			}
		}

		public override bool CanWrite {
			get {
				return _inner.CanWrite;
			}
		}

		public override long Length {
			get {
				// Reports the inner stream's length, which counts the encoded bytes.
				return _inner.Length;
			}
		}

		public override long Position {
			get {
				throw new NotSupportedException();
			}
			set {
				throw new NotSupportedException();
			}
		}
	}
}
