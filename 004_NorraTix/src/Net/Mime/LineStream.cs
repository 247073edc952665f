using System;
using System.Collections;
using System.IO;
using System.Text;

namespace NorraTix.Net.Mime {
	/// <summary>
	/// Splits written bytes into lines ending in LF or CR-LF and passes each to ProcessLine without
	/// its terminator. Runs longer than MaxLineLength go out as unterminated chunks.
	/// </summary>
	internal
	abstract class LineStream : Stream {
		private readonly MemoryStream	_buffer;
		/// <summary>
		/// Tracks the last pending byte so a CR ending one Write can pair with an LF that starts
		/// the next.
		/// </summary>
		private          byte			_lastByte;
		private readonly int			_maxLineLength;        

		protected abstract void ProcessLine(byte[] buffer, int offset, int count, bool terminated);

		public LineStream() : this(65536) {
		}

		public LineStream(int maxLineLength) {
			_buffer = new MemoryStream();

			if ( maxLineLength < 74 || maxLineLength > 0x40000 )
				throw new ArgumentOutOfRangeException("maxLineLength");

			_maxLineLength	= maxLineLength;
		}

		private void Append(byte[] buffer, int index, int count) {
			if ( count != 0 ) {
				// Reaching the maximum exactly also emits a chunk. Example with max 100: 90
				// pending plus 30 appended emits 100 bytes unterminated and leaves 20 pending.
				if ( count + _buffer.Length < _maxLineLength )
					_buffer.Write(buffer, index, count);
				else {
					// Fill up.
					while ( count + _buffer.Length >= _maxLineLength ) {
						int c = _maxLineLength - (int)_buffer.Length;
						_buffer.Write(buffer, index, c);
						Process(false);
						index += c;
						count -= c;
						}
					// Add remaining data.
					_buffer.Write(buffer, index, count);
					}

				_lastByte = buffer[index + count - 1];
				}
		}

		public override void Close() {
			// A pending lone CR is dropped, and any other leftover bytes go out as an unterminated
			// line.
			if ( _buffer.Length != 1 || _buffer.GetBuffer()[0] != '\r' ) {
				// Last line does not end with CR or LF i.e. not terminated.
				if ( _buffer.Length > 0 )
					Process(false);
				}
		}

		public override void Flush() {
		}

		private void Process(bool terminated) {
			ProcessLine(_buffer.GetBuffer(), 0, (int)_buffer.Length, terminated);
			_buffer.SetLength(0);
			_lastByte = 0;
			}

		public override int Read(byte[] buffer, int offset, int count) {
			throw new NotSupportedException();
		}

		public override long Seek(long offset, SeekOrigin origin) {
			throw new NotSupportedException();
		}

		public override void SetLength(long v) {
			throw new NotSupportedException();
		}

		public override void Write(byte[] buffer, int index, int count) {
			// Check if first new count char is CR-LF which also terminates a line.
			if ( count <= 0 )
				return;

			// Completes a CR-LF split across two calls: the CR already appended is removed and the
			// line is emitted as terminated.
			if ( _lastByte == '\r' && _buffer.Length > 0 && buffer[index] == '\n' ) {
				// Remove the CR.
				_buffer.SetLength(_buffer.Length - 1);
				Process(true);
				++index;
				--count;
				}

			// check if a line is terminated
			int i;
			int end = index + count;
			int sol = index;

			// Each pass ends a line at LF or CR-LF, or keeps a bare CR as data. Bytes after the
			// last terminator stay pending.
			while (sol < end) {
				i = sol;
				for (;;) {
					// Scan for CR.
					while ( buffer[i] != '\r' ) {
						// Check for LF.
						if ( buffer[i] == '\n' ) {
							// Line terminated by LF.
							Append(buffer, sol, i - sol);
							Process(true);
							sol = i + 1;
							}

						if ( ++i >= end ) {
							// End of bytes.
							Append(buffer, sol, end - sol);
							return;
							}
						}

					++i;

					if ( i == end ) {
						// Last byte is CR. This might become a CR-LF in
						// next Write call. Therefore, we check for line
						// termination above.
						Append(buffer, sol, end - sol);
						return;
						}

					if ( buffer[i] == '\n' ) {
						// First CR-LF is line terminator.
						Append(buffer, sol, i - sol - 1);
						// Treat CR-LF as a line terminator.
						Process(true);
						}
					else
						// Include CR.
						Append(buffer, sol, i - sol + 1);

					sol = i + 1;
					break;
					}
				}
		}

		// Properties:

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

		public int MaxLineLength {
			get {
				return _maxLineLength;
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

	// MIME boundaries are lines that starts with TWO dashes and ends with CR-LF:
	internal
	class BoundaryProcessor : LineStream {
		/// <summary>
		/// Removes duplicate candidates, while _list keeps first-seen order.
		/// </summary>
		private readonly Hashtable _boundaries = new Hashtable();
		private readonly ArrayList _list = new ArrayList();

		protected override void ProcessLine(byte[] buffer, int offset, int count, bool terminated) {
			// Only terminated lines that start with "--" and are longer than 3 bytes count.
			if (terminated && count > 3 && buffer[offset] == '-' && buffer[offset + 1] == '-') {
				// Only the first 80 bytes of a long line are used.
				if (count > 80)
					count = 80;

				count -= 2;

				string bone = Encoding.Default.GetString(buffer, offset + 2, count);

				if (!_boundaries.Contains(bone)) {
					_boundaries[bone] = typeof(object);
					_list.Add(bone);
					}
				}
			}

		public string[] GetPossibleBoundaries() {
			// Returns a new array, which is empty when no candidate was seen.
			return (string[])(_list.ToArray(typeof(string)));
		}
	}
}
