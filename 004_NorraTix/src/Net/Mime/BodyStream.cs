using System;
using System.IO;

namespace NorraTix.Net.Mime {
	using StreamIndex = Int32;

	// Most read-only attempts to the body stream are cached locally,
	// which allow MIME sections to be shared. When multiple sections
	// refer to the same read-only body content, that content's body
	// stream is retrieved from the root MIME package when required.

	// All write-attempts to the body stream requires a local copy,
	// which is created as soon as there's any active read-only streams.
	// When the cloned local body is created, all parent sections are
	// updated to refer to the new local member. All sections that later
	// exposes the body stream, will get it from the local entity, and
	// read-only access will then no longer be shared.

	// This operation transforms the body of a section on-demand, but
	// at the cost of recopying the body's data.

	// Lastly, the system is optimized for sequential access.

	internal
	class BodyStream : MemoryStream {
		/// <summary>
		/// Set once Clone has handed out this read-only instance, so it is shared and must not be
		/// written.
		/// </summary>
		private bool	_cloned;
		/// <summary>
		/// Local means this section owns the content and may write to it.
		/// </summary>
		private bool	_local;
		/// <summary>
		/// True while a stream from ToStream is open, so only one may be open at a time.
		/// </summary>
		private bool	_visible;

		internal BodyStream() {
		}

		internal BodyStream(byte[] buffer) {
			Write(buffer, 0, buffer.Length);
		}

		internal BodyStream Clone() {
			// Read-only content is shared by reference, and only owned content is copied.
			if ( !_local ) {
				_cloned = true;
				return this;
				}

			return Clone(false);
		}

		private BodyStream Clone(bool local) {
			// Copies only Length bytes, since GetBuffer can be longer than the data.
			byte[] buffer = new byte[(int)Length];
			Array.Copy(GetBuffer(), 0, buffer, 0, buffer.Length);
			BodyStream clone = new BodyStream(buffer);
			clone._local = local;
			return clone;
		}

		public override void Close() {
			// Keeps the content; it only rewinds and frees it for the next ToStream.
			_visible = false;
			Position = 0;
		}

		internal Stream ToStream(bool writable) {
			MimeDiag.Assert(!_visible, 4099);
			MimeDiag.Assert(_local || !writable, 4100);

			_visible = true;
			Position = 0;

			return new StreamEx(this, writable);
		}

		internal BodyStream ToWritable() {
			if( _visible )
				throw new MimeException("Cannot clone entity content stream because it is currently in use. Make sure to call the Close method on streams returned by MimeEntity.GetContentStream.", MimeExceptionStatus.OperationError);

			if ( _local )
				return this;

			// Never shared, so it becomes owned in place without copying.
			if ( !_cloned ) {
				// This object is exclusive, so no need to clone it:
				// all attempts to read from it shall use this object.
				_local = true;
				return this;
				}

			// Shared content stays untouched for other holders, and the caller gets its own owned
			// copy.
			return Clone( true );
			}

		public bool Visible {
			get {
				return _visible;
			}
		}
	}
}
