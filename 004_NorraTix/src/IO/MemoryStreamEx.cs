/*
 * A MemoryStream that carries an optional text encoding and adds helpers that work in place on the
 * raw array from GetBuffer. Each helper is bounded by Length, not by the array's size.
 */
namespace NorraTix.IO {
	using System;
	using System.Text;
	using System.IO;

	internal class MemoryStreamEx : MemoryStream {
		// variables
		private Encoding _encoding;

		// constructors
		public MemoryStreamEx() {
		}
		public MemoryStreamEx(Encoding encoding) {
			this._encoding = encoding;
		}

		// properties
		public Encoding Encoding {
			get { return this._encoding; }
			set { this._encoding = value; }
		}

		// methods (public)
		public void Clear() {
			this.SetLength(0L);
		}

		public byte[] ToBytes(int offset, int count) {
			if ((offset + count) > this.Length) {
				throw new ArgumentOutOfRangeException("offset");
			}
			byte[] buffer = this.GetBuffer();
			byte[] result = new byte[count];
			Array.Copy(buffer, offset, result, 0, count);
			return result;
		}

		public void TrimLeft(int count) {
			if ((count < 0) || (count > this.Length)) {
				throw new ArgumentOutOfRangeException("count");
			}
			int remaining = ((int)this.Length) - count;
			if (remaining == 0) {
				this.SetLength(0L);
			} else {
				byte[] buffer = this.GetBuffer();
				// Shifts the unread tail to the front. For example, with Length 10 and count 4,
				// bytes 4..9 move to 0..5 and Length becomes 6.
				Array.Copy(buffer, count, buffer, 0, remaining);
				this.SetLength((long)remaining);
			}
		}

		public byte this[int n] {
			get { return this.GetBuffer()[n]; }
		}
	}
}
