/*
 * Wraps another stream and passes each call through to it, with two differences. A wrapper built
 * as not writable reports CanWrite false and rejects Write and Flush with IOException. After
 * Close, every other member throws ObjectDisposedException. Close closes the inner stream and
 * drops the reference, so a second Close does nothing.
 */
using System;
using System.IO;

namespace NorraTix.Net.Mime
{
	internal class StreamEx : Stream
	{
		internal StreamEx(Stream inner, bool writable)
		{
			_inner = inner;
			_writable = writable;
		}

		public override bool CanRead
		{
			get
			{
				CheckState();
				return _inner.CanRead;
			}
		}

		public override bool CanSeek
		{
			get
			{
				CheckState();
				return _inner.CanSeek;
			}
		}

		public override bool CanWrite
		{
			get
			{
				CheckState();
				if (!_writable)
					return false;

				return _inner.CanWrite;
			}
		}

		public override long Length
		{
			get
			{
				CheckState();
				return _inner.Length;
			}
		}

		public override long Position
		{
			get
			{
				CheckState();
				return _inner.Position;
			}
			set
			{
				CheckState();
				_inner.Position = value;
			}
		}

		/// <summary>
		/// _inner becomes null only in Close, so this is the disposed check shared by every member
		/// except Close.
		/// </summary>
		void CheckState()
		{
			if (_inner == null)
				throw new ObjectDisposedException("StreamEx");
		}

		public override void Close()
		{
			if (_inner != null)
			{
				_inner.Close();
				_inner = null;
			}
		}

		public override void Flush()
		{
			CheckState();
			// A non-writable wrapper refuses Flush just like Write, whatever the inner stream
			// supports.
			if(!_writable)
				throw new IOException("The stream is read-only.");
			_inner.Flush();
		}

		public override int Read(byte[] buffer, int offset, int count)
		{
			CheckState();

			return _inner.Read(buffer, offset, count);
		}


		public override long Seek(long offset, SeekOrigin origin)
		{
			CheckState();
			return _inner.Seek(offset, origin);
		}

		public override void SetLength(long value)
		{
			CheckState();
			_inner.SetLength(value);
		}

		public override void Write(byte[] buffer, int offset, int count)
		{
			CheckState();
			if(!_writable)
				throw new IOException("The stream is read-only.");
			
			_inner.Write(buffer, offset, count);
		}

		/// <summary>
		/// Not readonly, because Close clears it to mark the wrapper closed.
		/// </summary>
		Stream _inner;
		readonly bool _writable;
	}
}
