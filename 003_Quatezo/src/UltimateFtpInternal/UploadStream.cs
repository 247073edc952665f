using System;
using System.Diagnostics;
using System.Net.Sockets;
using Quatezo.IO;
using Quatezo.Net;

namespace UltimateFtpInternal
{
	/// <summary>
	/// Writes an upload to the data channel in stream or block mode, watching the control channel
	/// for an early final reply; closing it finishes the transfer.
	/// </summary>
	class UploadStream : TransferStream
	{
		private bool isClosed;
		private bool serverEnded;
		private int lastResponseCheck;

		public UploadStream(Ftp client, TransferStream previous, string command, long offset, long size, string remotePath)
			: base(client, previous, command, offset, size, remotePath)
		{
		}

		public override bool CanWrite
		{
			[DebuggerStepThrough]
			get
			{
				return true;
			}
		}

		public override void Write(byte[] buffer, int offset, int count)
		{
			CheckBufferArguments(buffer, offset, count);
			if (socket == null)
			{
				throw new ObjectDisposedException("FileTransferStream");
			}
			int now = ftp.UpdateLastCommandTime();
			int elapsed = now - lastResponseCheck;
			if (elapsed < 0 || elapsed > 5000)
			{
				lastResponseCheck = now;
				CheckControlResponse();
			}
			try
			{
				while (count > 0)
				{
					int chunk = count;
					if (transferMode == FtpTransferMode.Block)
					{
						chunk = Math.Min(count, BlockSize);
						blockBuffer[0] = 0;
						blockBuffer[1] = (byte)(chunk >> 8);
						blockBuffer[2] = (byte)chunk;
						Buffer.BlockCopy(buffer, offset, blockBuffer, 3, chunk);
						Send(blockBuffer, 0, chunk + 3);
					}
					else
					{
						Send(buffer, offset, chunk);
					}
					bytesTransferred += chunk;
					offset += chunk;
					count -= chunk;
				}
			}
			catch (SocketException ex)
			{
				// The server closed the data connection; the reply read at Close tells why.
				ftp.TraceInformation(TraceEventType.Error, FtpTraceCategory.Info, "Failed to write data: {0}", ex.Message);
				serverEnded = true;
				throw;
			}
		}

		private void Send(byte[] data, int offset, int count)
		{
			while (count > 0)
			{
				int sent = (secureSocket != null)
					? secureSocket.Send(data, offset, count, SocketFlags.None)
					: socket.Send(data, offset, count, SocketFlags.None);
				offset += sent;
				count -= sent;
			}
		}

		/// <summary>
		/// A final reply that arrives while data is still being sent ends the upload with an error.
		/// </summary>
		private void CheckControlResponse()
		{
			FtpResponse reply = ftp.GetFtpResponse(true);
			if (reply != null)
			{
				response = reply;
				if (response.ReplyClass != 1)
				{
					CloseDataConnection();
					throw new FtpException(response);
				}
			}
		}

		public override void Close()
		{
			if (isClosed)
			{
				return;
			}
			isClosed = true;
			try
			{
				try
				{
					if (socket != null && !serverEnded)
					{
						// Block mode ends the data with an empty block carrying the end-of-data flag.
						if (transferMode == FtpTransferMode.Block)
						{
							blockBuffer[0] = 64;
							blockBuffer[1] = 0;
							blockBuffer[2] = 0;
							Send(blockBuffer, 0, 3);
						}
						if (secureSocket == null)
						{
							socket.Shutdown(SocketShutdown.Both);
						}
					}
				}
				catch (Exception shutdownError)
				{
					ftp.TraceInformation(TraceEventType.Transfer, FtpTraceCategory.Info, "Failed to close the data connection: {0}", shutdownError);
				}
				finally
				{
					transferMode = FtpTransferMode.Stream;
					if (secureSocket != null)
					{
						secureSocket.Close();
						secureSocket = null;
					}
					else if (socket != null)
					{
						socket.Close();
					}
					socket = null;
					closed = true;
				}
				ftp.CompleteTransfer(this, response, remotePath, bytesTransferred, description, serverEnded);
				ftp.TraceInformation(TraceEventType.Verbose, FtpTraceCategory.Info, "Data connection closed.");
			}
			catch (Exception ex)
			{
				ftp.TraceInformation(TraceEventType.Error, FtpTraceCategory.Info, "Failed to close the data connection: {0}", ex.Message);
				throw;
			}
		}
	}
}
