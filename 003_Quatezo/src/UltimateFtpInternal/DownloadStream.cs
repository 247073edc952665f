/*
 * Reads a download from the data connection in stream mode or block mode, while watching the
 * control connection for a reply that fails the transfer. ReadCore checks the control channel when
 * more than 5000 ms have passed since its last check, and on every idle second of the data socket.
 * In block mode, ReadCore parses 3-byte block headers and caps each read to the bytes left in the
 * current block. Close either aborts an unfinished transfer whose reply is still 1xx, or closes
 * the data socket and passes the reply to CompleteTransfer.
 */
using System;
using System.Diagnostics;
using System.Net.Sockets;
using Quatezo.IO;
using Quatezo.Net;

namespace UltimateFtpInternal
{
	class DownloadStream : TransferStream
	{
		/// <summary>
		/// Set by a zero-byte read or by the end of the final block. After that, ReadCore returns 0
		/// without touching the socket.
		/// </summary>
		private bool endOfData;
		private bool isClosed;
		/// <summary>
		/// Value from UpdateLastCommandTime at the last control check in ReadCore.
		/// </summary>
		private int lastResponseCheck;
		/// <summary>
		/// Payload bytes of the current block not yet read; 0 means the next read starts with a
		/// header.
		/// </summary>
		private int blockRemaining;
		/// <summary>
		/// Set when a descriptor-64 block has a payload, so that finishing the block sets
		/// endOfData.
		/// </summary>
		private bool lastBlock;

		public DownloadStream(Ftp client, TransferStream previous, string path, long offset, long size)
			: base(client, previous, path, offset, size, null)
		{
		}

		public override bool CanRead
		{
			[DebuggerStepThrough]
			get
			{
				return true;
			}
		}

		public override void Close()
		{
			if (isClosed)
			{
				return;
			}
			try
			{
				// An unfinished transfer whose reply is still 1xx is aborted through the client,
				// and its data socket is closed. When AbortState is 1, the abort reply is then
				// read from the control connection.
				if (!endOfData && response != null && response.ReplyClass == 1)
				{
					ftp.AbortTransfer(this, bytesTransferred);
					transferMode = FtpTransferMode.Stream;
					if (socket != null)
					{
						ftp.TraceInformation(TraceEventType.Verbose, FtpTraceCategory.Info, "Closing download stream...");
						socket.Close();
						socket = null;
						if (ftp.AbortState == 1)
						{
							ftp.TraceInformation(TraceEventType.Verbose, FtpTraceCategory.Info, "Waiting for ABOR successful response.");
							ftp.State = RemoteFileSystemState.Reading;
							ftp.GetResponse(2);
							ftp.State = RemoteFileSystemState.Processing;
						}
					}
					isClosed = true;
				}
				else
				{
					try
					{
						// In block mode, a finished transfer leaves the data socket open, so the
						// next stream can take it over. The return still runs the finally, so
						// CompleteTransfer is called.
						if (transferMode == FtpTransferMode.Block)
						{
							if (endOfData)
							{
								isClosed = true;
								return;
							}
							transferMode = FtpTransferMode.Stream;
						}
						try
						{
							// Shutdown is used only on a plain socket. Its failure is traced and
							// ignored, because the socket is closed next anyway.
							if (secureSocket == null && socket != null)
							{
								socket.Shutdown(SocketShutdown.Both);
							}
						}
						catch (Exception shutdownError)
						{
							ftp.TraceInformation(TraceEventType.Transfer, FtpTraceCategory.Info, "Failed to close the data connection: {0}", shutdownError);
						}
						if (secureSocket != null)
						{
							secureSocket.Close();
							secureSocket = null;
							socket = null;
							closed = true;
						}
						else if (socket != null)
						{
							socket.Close();
							socket = null;
							closed = true;
						}
					}
					finally
					{
						// Runs even when closing fails, so the transfer is always completed with
						// the current reply.
						isClosed = true;
						ftp.CompleteTransfer(this, response, remotePath, 0L, description, false);
					}
					ftp.TraceInformation(TraceEventType.Verbose, FtpTraceCategory.Info, "Data connection closed.");
				}
			}
			catch (Exception ex)
			{
				ftp.TraceInformation(TraceEventType.Error, FtpTraceCategory.Info, "Failed to close the data connection: {0}", ex.Message);
				throw;
			}
		}

		/// <summary>
		/// Reads a control reply if one is ready. If the stored reply had already left the 1xx
		/// class, any further reply throws. Otherwise the new reply replaces the stored one, and
		/// anything outside 1xx and 2xx closes the data connection and throws. Example: 150
		/// followed by 226 is accepted, but 150 followed by 550 throws.
		/// </summary>
		private void CheckControlResponse()
		{
			FtpResponse val = ftp.GetFtpResponse(true);
			if (val != null)
			{
				if (response.ReplyClass != 1)
				{
					response = val;
					CloseDataConnection();
					throw new FtpException(response);
				}
				response = val;
				if (response.ReplyClass != 1 && response.ReplyClass != 2)
				{
					CloseDataConnection();
					throw new FtpException(response);
				}
			}
		}

		/// <summary>
		/// A count of 0 returns 0 before the socket is touched. Other errors are traced and
		/// rethrown.
		/// </summary>
		public override int Read(byte[] buffer, int offset, int count)
		{
			CheckBufferArguments(buffer, offset, count);
			if (count == 0)
			{
				return 0;
			}
			try
			{
				return ReadCore(buffer, offset, count);
			}
			catch (Exception ex)
			{
				ftp.TraceInformation(TraceEventType.Error, FtpTraceCategory.Info, "Failed to read data: {0}", ex.Message);
				throw;
			}
		}

		/// <summary>
		/// Returns 0 at the end of data. Otherwise it returns what one Receive delivers: at most
		/// count bytes and, in block mode, at most the rest of the current block.
		/// </summary>
		internal int ReadCore(byte[] buffer, int offset, int count)
		{
			int result;
			try
			{
				if (socket == null)
				{
					throw new ObjectDisposedException("FileTransferStream");
				}
				if (endOfData)
				{
					return 0;
				}
				SocketBase activeSocket = socket;
				if (secureSocket != null)
				{
					activeSocket = secureSocket;
				}
				int now = ftp.UpdateLastCommandTime();
				int elapsed = now - lastResponseCheck;
				// A negative difference is treated like an overdue check.
				if (elapsed < 0 || elapsed > 5000)
				{
					lastResponseCheck = now;
					CheckControlResponse();
				}
				// Waits in one-second polls, and each idle second checks the control reply and the
				// client timeout. A server error or a timeout therefore ends the wait.
				while (true)
				{
					if (activeSocket.Poll(1000000, SelectMode.SelectRead))
					{
						break;
					}
					CheckControlResponse();
					ftp.CheckTimeout();
				}
				if (transferMode == FtpTransferMode.Block)
				{
					if (blockRemaining == 0)
					{
						// The header is a descriptor byte followed by a big-endian length. For
						// example, 0, 1, 0 gives a 256-byte data block. Partial receives are
						// collected until all 3 bytes have arrived.
						byte[] header = new byte[3];
						int remaining = header.Length;
						do
						{
							int read = ((secureSocket != null)
								? secureSocket.Receive(header, header.Length - remaining, remaining, SocketFlags.None)
								: socket.Receive(header, header.Length - remaining, remaining, SocketFlags.None));
							if (read == 0)
							{
								throw new FtpException("Unsupported block descriptor.", FtpExceptionStatus.InvalidResponse);
							}
							remaining -= read;
						}
						while (remaining > 0);
						int descriptor = header[0];
						blockRemaining = header[1] * 256 + header[2];
						// Only descriptor 0 (data) and 64 (end of data) are accepted; a 64 block's
						// payload is read before the stream ends.
						if (descriptor != 0 && descriptor != 64)
						{
							throw new FtpException("Unsupported block descriptor.", FtpExceptionStatus.InvalidResponse);
						}
						if (descriptor == 64)
						{
							if (blockRemaining == 0)
							{
								endOfData = true;
								lastUsedTime = Environment.TickCount;
								return 0;
							}
							lastBlock = true;
						}
					}
					// Example: with 256 bytes left in the block and count 4096, at most 256 bytes
					// are read. The following call then reads a new header.
					count = Math.Min(blockRemaining, count);
				}
				if (secureSocket != null)
				{
					count = secureSocket.Receive(buffer, offset, count, SocketFlags.None);
				}
				else
				{
					count = socket.Receive(buffer, offset, count, SocketFlags.None);
				}
				if (count == 0)
				{
					ftp.TraceInformation(TraceEventType.Verbose, FtpTraceCategory.Info, "Data transfer completed.");
				}
				if (transferMode == FtpTransferMode.Block)
				{
					blockRemaining -= count;
					if (lastBlock && blockRemaining == 0)
					{
						endOfData = true;
						lastUsedTime = Environment.TickCount;
					}
				}
				bytesTransferred += count;
				// A zero-byte receive ends the stream in either mode.
				if (count == 0)
				{
					endOfData = true;
				}
				result = count;
			}
			catch
			{
				// Any failure closes the plain data socket before rethrowing.
				if (socket != null)
				{
					socket.Close();
				}
				throw;
			}
			return result;
		}
	}
}
