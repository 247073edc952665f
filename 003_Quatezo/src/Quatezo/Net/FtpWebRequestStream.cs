/*
 * Wraps a transfer stream so that closing it also ends the FTP session that produced it. Reads,
 * writes, length, position, flush and seek pass straight to the inner stream, while CanSeek always
 * reports false.
 */
using System;
using System.IO;

namespace Quatezo.Net
{
	/// <summary>
	/// The data stream handed out by <see cref="FtpWebRequest"/>: closing it finishes the transfer
	/// and closes the connection it owns.
	/// </summary>
	internal class FtpWebRequestStream : Stream
	{
		private readonly Stream stream;
		private Ftp ftp;

		public FtpWebRequestStream(Stream stream, Ftp ftp)
		{
			this.stream = stream;
			this.ftp = ftp;
		}

		public override bool CanRead
		{
			get { return stream.CanRead; }
		}

		public override bool CanSeek
		{
			get { return false; }
		}

		public override bool CanWrite
		{
			get { return stream.CanWrite; }
		}

		public override long Length
		{
			get { return stream.Length; }
		}

		public override long Position
		{
			get { return stream.Position; }
			set { stream.Position = value; }
		}

		public override int Read(byte[] buffer, int offset, int count)
		{
			return stream.Read(buffer, offset, count);
		}

		public override void Write(byte[] buffer, int offset, int count)
		{
			stream.Write(buffer, offset, count);
		}

		public override void Flush()
		{
			stream.Flush();
		}

		public override long Seek(long offset, SeekOrigin origin)
		{
			return stream.Seek(offset, origin);
		}

		public override void SetLength(long value)
		{
			stream.SetLength(value);
		}

		protected override void Dispose(bool disposing)
		{
			try
			{
				if (disposing && ftp != null)
				{
					// Clearing ftp first makes any later Dispose skip this block, so the stream is
					// closed and the session disconnected once. The finally still disposes the
					// session if closing or disconnecting throws.
					Ftp owner = ftp;
					ftp = null;
					try
					{
						stream.Close();
						owner.Disconnect();
					}
					finally
					{
						owner.Dispose();
					}
				}
			}
			finally
			{
				base.Dispose(disposing);
			}
		}
	}
}
