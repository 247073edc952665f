using System;
using System.IO;
using UltimateFtpInternal;

namespace Quatezo.Net
{
	/// <summary>
	/// The stream handed to callers of GetDownloadStream and GetUploadStream: reads or writes the
	/// data connection, and closing it finishes the transfer.
	/// </summary>
	internal class FtpDataStream : Stream
	{
		private readonly TransferStream transfer;

		public FtpDataStream(TransferStream transfer)
		{
			this.transfer = transfer;
		}

		/// <summary>
		/// Receive timeout in milliseconds given by the Ftp object.
		/// </summary>
		public int ReceiveTimeout { get; set; }

		/// <summary>
		/// Send timeout in milliseconds given by the Ftp object.
		/// </summary>
		public int SendTimeout { get; set; }

		public override bool CanRead
		{
			get { return transfer.CanRead; }
		}

		public override bool CanSeek
		{
			get { return false; }
		}

		public override bool CanWrite
		{
			get { return transfer.CanWrite; }
		}

		public override long Length
		{
			get { return transfer.Length; }
		}

		public override long Position
		{
			get { return transfer.Position; }
			set { transfer.Position = value; }
		}

		public override int Read(byte[] buffer, int offset, int count)
		{
			return transfer.Read(buffer, offset, count);
		}

		public override void Write(byte[] buffer, int offset, int count)
		{
			transfer.Write(buffer, offset, count);
		}

		public override void Flush()
		{
			transfer.Flush();
		}

		public override long Seek(long offset, SeekOrigin origin)
		{
			return transfer.Seek(offset, origin);
		}

		public override void SetLength(long value)
		{
			transfer.SetLength(value);
		}

		protected override void Dispose(bool disposing)
		{
			try
			{
				if (disposing)
					transfer.Close();
			}
			finally
			{
				base.Dispose(disposing);
			}
		}
	}
}
