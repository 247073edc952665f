/*
 * Base for data-connection streams: it holds the data socket, an optional SecureSocket over it,
 * the transfer mode and the control reply. A new stream takes over the previous stream's sockets
 * while they are still connected. PrepareConnection keeps a block-mode connection when mode and
 * type match and it was used within 300000 ms; otherwise it creates a new socket. The socket is
 * then set up by Connect, or by Listen followed by BeginAccept and EndAccept, and Secure can wrap
 * it in TLS. Reading, writing and seeking throw here.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Quatezo.IO;
using Quatezo.Net;

namespace UltimateFtpInternal
{
	abstract class TransferStream : Stream, IDisposable
	{
		protected const int BlockSize = 16384;
		protected byte[] blockBuffer;
		protected string remotePath;
		protected bool closed;
		protected Ftp ftp;
		/// <summary>
		/// Tick count at which a block-mode download last reached its end; PrepareConnection
		/// compares against it.
		/// </summary>
		protected int lastUsedTime;
		protected bool sessionResumed;
		protected string description;
		protected FtpResponse response;
		protected TriState connectionType;
		protected long restartOffset;
		private string serverName;
		protected SocketBase socket;
		protected SecureSocket secureSocket;
		protected long bytesTransferred;
		protected FtpTransferMode transferMode;
		protected long length;

		/// <summary>
		/// When the previous socket is still connected, its sockets, mode, buffer, type and
		/// last-use time move to this stream. The previous stream is marked closed, so its
		/// CloseDataConnection cannot close sockets it no longer owns. Otherwise the previous data
		/// connection is closed.
		/// </summary>
		protected TransferStream(Ftp client, TransferStream previous, string path, long offset, long size, string info)
		{
			ftp = client;
			if (previous != null)
			{
				if (previous.socket != null && previous.socket.GetState() == SocketState.Connected)
				{
					lastUsedTime = previous.lastUsedTime;
					transferMode = previous.transferMode;
					blockBuffer = previous.blockBuffer;
					connectionType = previous.connectionType;
					socket = previous.socket;
					previous.socket = null;
					secureSocket = previous.secureSocket;
					previous.secureSocket = null;
					previous.closed = true;
				}
				else
				{
					previous.CloseDataConnection();
				}
			}
			length = size;
			remotePath = path;
			restartOffset = offset;
			description = info;
		}

		public IAsyncResult BeginAccept()
		{
			return socket.BeginAccept(null, null);
		}

		/// <summary>
		/// Sleeps 1 ms between checks. A ProxySocketException becomes an FtpException with
		/// ConnectionFailed, and every failure closes the socket first.
		/// </summary>
		public void Connect(EndPoint remoteEndPoint)
		{
			ftp.UpdateLastCommandTime();
			IAsyncResult asyncResult = socket.BeginConnect(remoteEndPoint, null, null);
			try
			{
				WaitForCompletion(asyncResult, 1);
				socket.EndConnect(asyncResult);
			}
			catch (ProxySocketException ex)
			{
				socket.Close();
				throw new FtpException(ex.Message, ex, FtpExceptionStatus.ConnectionFailed);
			}
			catch
			{
				socket.Close();
				throw;
			}
		}

		/// <summary>
		/// Disposing also closes the data connection, at most once because of closed.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			base.Dispose(disposing);
			if (disposing)
			{
				CloseDataConnection();
			}
		}

		/// <summary>
		/// On success, the listening socket is closed and replaced by the accepted one. With
		/// cancel, the listener is only closed. Any failure closes the current socket.
		/// </summary>
		public void EndAccept(IAsyncResult asyncResult, bool cancel)
		{
			try
			{
				if (cancel)
				{
					socket.Close();
				}
				else
				{
					SocketBase accepted = socket.EndAccept(asyncResult);
					socket.Close();
					socket = accepted;
				}
			}
			catch
			{
				socket.Close();
				throw;
			}
		}

		public override void Flush()
		{
		}

		/// <summary>
		/// Starts listening through the control socket and returns the endpoint reported by
		/// EndListen. Failures close the socket, and a ProxySocketException becomes an FtpException
		/// with ConnectionFailed.
		/// </summary>
		public EndPoint Listen(SocketBase controlSocket)
		{
			ftp.TraceInformation(TraceEventType.Verbose, FtpTraceCategory.Info, "Listening.");
			ftp.UpdateLastCommandTime();
			EndPoint endPoint;
			IAsyncResult asyncResult = socket.BeginListen(controlSocket, null, null);
			try
			{
				WaitForCompletion(asyncResult, 1);
				endPoint = socket.EndListen(asyncResult);
			}
			catch (ProxySocketException ex)
			{
				socket.Close();
				throw new FtpException(ex.Message, ex, FtpExceptionStatus.ConnectionFailed);
			}
			catch
			{
				socket.Close();
				throw;
			}
			return endPoint;
		}

		public override int Read(byte[] buffer, int offset, int count)
		{
			throw new NotSupportedException("This stream does not support reading.");
		}

		public override long Seek(long offset, SeekOrigin origin)
		{
			throw new NotSupportedException("This stream does not support seek operations.");
		}

		public override void SetLength(long value)
		{
			throw new NotSupportedException("This stream does not support seek operations.");
		}

		/// <summary>
		/// The argument checks of Read and Write.
		/// </summary>
		protected static void CheckBufferArguments(byte[] buffer, int offset, int count)
		{
			if (buffer == null)
			{
				throw new ArgumentNullException("buffer", "Buffer cannot be null.");
			}
			if (offset < 0)
			{
				throw new ArgumentOutOfRangeException("offset", (object)offset, "Argument is out of range of valid values.");
			}
			if (count < 0)
			{
				throw new ArgumentOutOfRangeException("count", (object)count, "Argument is out of range of valid values.");
			}
			if (buffer.Length - offset < count)
			{
				throw new ArgumentException("Invalid offset.");
			}
		}

		internal void SetResponse(FtpResponse value)
		{
			response = value;
		}

		/// <summary>
		/// Closes only the secure socket when one exists, since it wraps the plain one. closed is
		/// set even if Close throws, so the work never repeats.
		/// </summary>
		internal void CloseDataConnection()
		{
			if (!closed)
			{
				try
				{
					if (secureSocket != null)
					{
						secureSocket.Close();
					}
					else if (socket != null)
					{
						socket.Close();
					}
				}
				finally
				{
					closed = true;
					ftp.TraceInformation(TraceEventType.Verbose, FtpTraceCategory.Info, "Data connection closed.");
				}
			}
		}

		/// <summary>
		/// Returns true to reuse the current connection: both modes are Block, the type matches,
		/// the socket is connected, and it was last used less than 300000 ms (5 minutes) ago.
		/// Otherwise it closes any old socket, makes a new one from the factory or the proxy, and
		/// returns false.
		/// </summary>
		public bool PrepareConnection(FtpTransferMode mode, SocketFactory socketFactory, TriState type)
		{
			if (transferMode == mode && connectionType == type && transferMode == FtpTransferMode.Block)
			{
				int elapsed = Environment.TickCount - lastUsedTime;
				if (socket.GetState() == SocketState.Connected && elapsed < 300000)
				{
					return true;
				}
			}
			if (secureSocket != null)
			{
				secureSocket.Close();
				secureSocket = null;
				socket = null;
			}
			else if (socket != null)
			{
				socket.Close();
				socket = null;
			}
			transferMode = mode;
			connectionType = type;
			socket = ((socketFactory != null) ? socketFactory.CreateSocket() : ftp.Proxy.CreateSocket(ftp.ControlSocket));
			if (transferMode == FtpTransferMode.Block && blockBuffer == null)
			{
				// BlockSize plus 3, the size of a block header.
				blockBuffer = new byte[16387];
			}
			return false;
		}

		/// <summary>
		/// Wraps the data socket in TLS using the given settings and target host. Two server types
		/// chosen by ftp.ServerType get extra SecureOptions, one of them only when ServerVersion is
		/// 20 or less. When starting a file, it records whether the control session was resumed,
		/// and sleeps 500 ms for two other server types. On failure, the secure socket is closed
		/// and cleared.
		/// </summary>
		public void Secure(SecureSettings settings, string targetHost, ControlSecurityInfo controlInfo, TransferState state)
		{
			secureSocket = new SecureSocket(socket);
			secureSocket.Settings = settings;
			secureSocket.Settings.TargetHost = targetHost;
			switch (ftp.ServerType)
			{
			case ServerType.Servu:
				secureSocket.Settings.Options |= SecureOptions.ServUWorkaround;
				break;
			case ServerType.VsFtpd:
				if (ftp.ServerVersion <= 20)
				{
					secureSocket.Settings.Options |= SecureOptions.VsFtpdWorkaround;
				}
				break;
			}
			secureSocket.Timeout = ftp.Timeout;
			try
			{
				secureSocket.Authenticate();
				serverName = secureSocket.ServerName;
				if (state == TransferState.StartingFile)
				{
					sessionResumed = controlInfo.SessionResumed;
					ServerType serverType = ftp.ServerType;
					if (serverType == ServerType.GlobalScape || serverType == ServerType.Nofeel)
					{
						Thread.Sleep(500);
					}
				}
			}
			catch
			{
				secureSocket.Close();
				secureSocket = null;
				throw;
			}
			ftp.TraceInformation(TraceEventType.Verbose, FtpTraceCategory.Info, "Data connection secured.");
		}

		/// <summary>
		/// Only completion or an exception from CheckTimeout ends the loop.
		/// </summary>
		protected void WaitForCompletion(IAsyncResult asyncResult, int sleepTime)
		{
			while (!asyncResult.IsCompleted)
			{
				ftp.CheckTimeout();
				Thread.Sleep(sleepTime);
			}
		}

		public override void Write(byte[] buffer, int offset, int count)
		{
			throw new NotSupportedException("This stream does not support writing.");
		}

		public override bool CanRead
		{
			[DebuggerStepThrough]
			get
			{
				return false;
			}
		}

		public override bool CanSeek
		{
			[DebuggerStepThrough]
			get
			{
				return false;
			}
		}

		public override bool CanWrite
		{
			[DebuggerStepThrough]
			get
			{
				return false;
			}
		}

		/// <summary>
		/// The size passed to the constructor; it is not changed by reads.
		/// </summary>
		public override long Length
		{
			[DebuggerStepThrough]
			get
			{
				return length;
			}
		}

		public override long Position
		{
			[DebuggerStepThrough]
			set
			{
				throw new NotSupportedException("This stream does not support seek operations.");
			}
			[DebuggerStepThrough]
			get
			{
				throw new NotSupportedException("This stream does not support seek operations.");
			}
		}

		public FtpResponse Response
		{
			get
			{
				return response;
			}
		}

		/// <summary>
		/// Set by Secure after a successful handshake; null on a plain connection.
		/// </summary>
		public string ServerName
		{
			get
			{
				return serverName;
			}
		}
	}
}
