/*
 * A fixed-size circular byte queue guarded by a single lock. Write appends after the stored bytes
 * and wraps to index 0, while Read removes bytes from _start, so bytes come out in the order they
 * were written.
 */
namespace NorraTix.IO {
	using System;

	internal class RBuffer {
		// variables
		private readonly byte[] _buffer;
		/// <summary>
		/// Index of the oldest stored byte. Because _used counts the stored bytes, the next write
		/// lands at (_start + _used) modulo the capacity.
		/// </summary>
		private int _start;
		private int _used;
		private readonly object _sync = new object();

		// constructors
		public RBuffer(int length) {
			this._buffer = new byte[length];
		}

		// properties
		public int Length {
			get { return this._used; }
		}
		public int Capacity {
			get { return this._buffer.Length; }
		}
		public int Free {
			get { return (this._buffer.Length - this._used); }
		}

		// methods (public)
		public int Read(byte[] buffer, int offset, int count) {
			lock(this._sync) {
				// Reads at most what is stored, and an empty buffer returns 0.
				count = Math.Min(count, this._used);
				if (count == 0) {
					return 0;
				}
				int tail = this._buffer.Length - this._start;
				if (count <= tail) {
					Array.Copy(this._buffer, this._start, buffer, offset, count);
					this._start = (this._start + count) % this._buffer.Length;
				}
				else {
					Array.Copy(this._buffer, this._start, buffer, offset, tail);
					// For example, with capacity 8, _start 6 and count 5, tail is 2; the remaining
					// 3 bytes come from index 0 and _start ends at 3.
					this._start = count - tail;
					Array.Copy(this._buffer, 0, buffer, offset + tail, this._start);
				}
				this._used -= count;
				return count;
			}
		}

		public void Write(byte[] buffer, int offset, int count) {
			lock (this._sync) {
				// A write larger than Free throws and leaves the buffer unchanged, so unread data
				// is never overwritten.
				if (count > this.Free) {
					throw new InvalidOperationException("Not enough space in the buffer.");
				}
				int destinationIndex = (this._start + this._used) % this._buffer.Length;
				this._used += count;
				int length = this._buffer.Length - destinationIndex;
				if (count <= length) {
					Array.Copy(buffer, offset, this._buffer, destinationIndex, count);
				}
				else {
					Array.Copy(buffer, offset, this._buffer, destinationIndex, length);
					Array.Copy(buffer, offset + length, this._buffer, 0, count - length);
				}
			}
		}
	}
}
