/*
 * Keeps the FTP control channel: a plain socket, optionally wrapped in a SecureSocket by Secure,
 * through which commands are sent and replies are read. The constructor connects either to the
 * proxy or straight to the host, depending on the proxy type, and sleeps in a loop until the
 * connect completes. ReadResponse builds a reply from lines that ReadLine cuts out of pendingText.
 * It keeps its parse state across calls, so a reply that has not fully arrived is resumed on the
 * next call. Send, SendNoop, Poll and Receive use secureSocket while secured is true and the plain
 * socket otherwise.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Quatezo.IO;
using Quatezo.Net;

namespace UltimateFtpInternal
{
	/// <summary>
	/// The control connection to the FTP server.
	/// </summary>
	class ControlConnection : IDisposable
	{
		/// <summary>
		/// Used by SendAbort: bytes 0 to 3 are the out-of-band prefix and bytes 4 to 9 the in-band
		/// part. The static constructor fills it in.
		/// </summary>
		private static readonly byte[] AbortCommand;
		private static readonly byte[] NoopCommand;

		private readonly Quatezo.Net.Ftp ftp;
		private readonly SocketBase socket;
		private SecureSocket secureSocket;
		/// <summary>
		/// True from Secure until Unsecure, Dispose or a failed handshake. While it is true, sends,
		/// polls and receives go through secureSocket.
		/// </summary>
		private bool secured;
		/// <summary>
		/// Text of the reply being assembled, with its lines joined by CRLF. It is kept across
		/// calls while a multi-line reply is incomplete.
		/// </summary>
		private string responseText;
		/// <summary>
		/// Index of the first CRLF in responseText. The search for the closing line of a multi-line
		/// reply starts here.
		/// </summary>
		private int firstLineEnd;
		/// <summary>
		/// Set by the first reply line read on this connection, so the check for an "SSH-" banner
		/// runs only once.
		/// </summary>
		private bool firstResponseRead;
		private readonly Quatezo.Net.FtpResponse response;
		/// <summary>
		/// 0 means no reply has started, 1 means the first line was just read, and 2 means a
		/// multi-line reply is waiting for its closing line.
		/// </summary>
		private int parseState;
		/// <summary>
		/// Decoded text that has been received but not yet split into lines.
		/// </summary>
		private string pendingText;
		/// <summary>
		/// CRLF, then the reply code, then a space; this marks the closing line of a multi-line
		/// reply.
		/// </summary>
		private string lastLinePrefix;
		private bool disposed;
		/// <summary>
		/// Stored so that Secure can reapply the handler settings once the connection is secured.
		/// </summary>
		private SecureMessageTypes messageTypes;
		private SecureMessageEventHandler messageCallback;
		/// <summary>
		/// Non-null while a callback is registered on a secured connection. SetSecureMessageHandler
		/// uses it to tell a first registration from a later change.
		/// </summary>
		private SecureMessageHandler messageHandler;
		private readonly byte[] receiveBuffer;

		public ControlConnection(Quatezo.Net.Ftp client, SocketFactory socketFactory, string host, int port)
		{
			receiveBuffer = new byte[4096];
			pendingText = "";
			response = new Quatezo.Net.FtpResponse();
			messageTypes = SecureMessageTypes.Handshake;

			// Without a factory, the proxy supplies the socket.
			socket = ((socketFactory == null) ? client.Proxy.CreateSocket(null) : socketFactory.CreateSocket());
			ftp = client;
			string text = client.Proxy.Server;
			int serverPort = client.Proxy.Port;
			// For the Site, User and Open proxy types, the TCP connection goes to the proxy server
			// and port. Every other type connects to host and port.
			switch (client.Proxy.ProxyType)
			{
			case FtpProxyType.Site:
			case FtpProxyType.User:
			case FtpProxyType.Open:
				break;
			default:
				text = host;
				serverPort = port;
				break;
			}
			client.UpdateLastCommandTime();
			IAsyncResult asyncResult = socket.BeginConnect(text, serverPort, null, null);
			try
			{
				// Any exception from the wait or from EndConnect closes the socket before it
				// propagates, so a failed constructor leaves no socket open.
				WaitForCompletion(asyncResult);
				socket.EndConnect(asyncResult);
			}
			catch (Exception)
			{
				socket.Close();
				throw;
			}
			ftp.TraceInformation(TraceEventType.Verbose, FtpTraceCategory.Info, "Connection established.");
		}

		/// <summary>
		/// When secured, only bytes 4 to 9 are sent, through the TLS layer, and the out-of-band
		/// prefix is never sent. When unsecured and urgent, bytes 0 to 3 go out with
		/// SocketFlags.OutOfBand, followed by the in-band part.
		/// </summary>
		public void SendAbort(bool urgent)
		{
			if (secured)
			{
				secureSocket.Send(AbortCommand, 4, 6, SocketFlags.None);
				return;
			}
			if (urgent)
			{
				socket.Send(AbortCommand, 0, 4, SocketFlags.OutOfBand);
			}
			socket.Send(AbortCommand, 4, 6, SocketFlags.None);
		}

		/// <summary>
		/// Forwards a message from the secure socket to the registered callback, with the Ftp
		/// client as the sender. The callback field is read once, so the null check and the call
		/// use the same delegate. The constructor that carries data is used only when GetData
		/// returns non-null.
		/// </summary>
		private void OnSecureMessage(object sender, SecureMessage message)
		{
			SecureMessageEventHandler callback = messageCallback;
			if (callback == null)
			{
				return;
			}
			byte[] sourceArray = message.GetData();
			SecureMessageEventArgs args;
			if (sourceArray != null)
			{
				args = new SecureMessageEventArgs(SecureMessageKind.Message, message, sourceArray);
			}
			else
			{
				args = new SecureMessageEventArgs(SecureMessageKind.Message, message);
			}
			callback(ftp, args);
		}

		/// <summary>
		/// Closes whichever socket is active; the secure socket wraps the plain one. It then sets
		/// disposed, so later calls do nothing.
		/// </summary>
		public void Dispose()
		{
			if (disposed == false)
			{
				if (secured)
				{
					secureSocket.Close();
					disposed = true;
					secured = false;
					GC.SuppressFinalize(this);
				}
				else
				{
					socket.Close();
					disposed = true;
					GC.SuppressFinalize(this);
				}
			}
		}

		/// <summary>
		/// Requires a successful Secure first, because secureSocket is dereferenced. Clearing
		/// secured first makes later sends use the plain socket again.
		/// </summary>
		public void Unsecure()
		{
			ftp.TraceInformation(TraceEventType.Verbose, FtpTraceCategory.Info, "Unsecuring the connection...");
			secured = false;
			secureSocket.Timeout = ftp.Timeout;
			secureSocket.Unsecure();
			secureSocket = null;
			ftp.TraceInformation(TraceEventType.Verbose, FtpTraceCategory.Info, "Connection unsecured.");
		}

		/// <summary>
		/// Receives with a 1-microsecond poll until nothing is immediately readable. Each chunk
		/// goes to OnCommandResponse; it bypasses pendingText and is never parsed as a reply. If
		/// the server has closed the connection, Receive throws.
		/// </summary>
		public void DrainPendingData()
		{
			while (true)
			{
				int num = Receive(receiveBuffer, 1);
				if (num == 0)
				{
					break;
				}
				ftp.OnCommandResponse(ftp.GetEncoding().GetString(receiveBuffer, 0, num));
			}
		}

		/// <summary>
		/// Returns a copy, so the caller can keep it after the shared response object is reset for
		/// the next reply.
		/// </summary>
		public Quatezo.Net.FtpResponse GetResponse()
		{
			return response.Clone();
		}

		/// <summary>
		/// Text that is already buffered counts as data, because a socket poll cannot see it.
		/// </summary>
		public bool HasData(int microseconds)
		{
			if (pendingText.Length <= 0)
			{
				return Poll(microseconds);
			}
			return true;
		}

		/// <summary>
		/// Writes NoopCommand directly, without the drain and the tracing that Send does.
		/// </summary>
		public void SendNoop()
		{
			if (secured)
			{
				secureSocket.Send(NoopCommand, 0, 6, SocketFlags.None);
			}
			else
			{
				socket.Send(NoopCommand, 0, 6, SocketFlags.None);
			}
		}

		public bool Poll(int microseconds)
		{
			SocketBase activeSocket = socket;
			if (secured)
			{
				activeSocket = secureSocket;
			}
			return activeSocket.Poll(microseconds, SelectMode.SelectRead);
		}

		/// <summary>
		/// Returns the next complete reply, or null when ReadLine's one-second poll sees nothing. A
		/// partial reply stays in responseText and parseState, and the next call resumes it instead
		/// of resetting.
		/// </summary>
		public Quatezo.Net.FtpResponse ReadResponse()
		{
			if (parseState == 0)
			{
				responseText = "";
				firstLineEnd = 0;
				lastLinePrefix = null;
				response.Reset();
			}
			while (true)
			{
				if (!ReadLine(ref responseText))
				{
					return null;
				}
				if (parseState == 1)
				{
					// The code and the separator occupy indexes 0 to 3, so a first line whose CRLF
					// begins before index 4 is rejected. For example, "220 ok" ends at index 6.
					firstLineEnd = responseText.IndexOf("\r\n");
					if (firstLineEnd < 4)
					{
						throw new Quatezo.Net.FtpException(string.Format("Invalid FTP response ({0}).", "B" + firstLineEnd), FtpExceptionStatus.InvalidResponse);
					}
					if (!firstResponseRead)
					{
						firstResponseRead = true;
						if (responseText.StartsWith("SSH-"))
						{
							throw new Quatezo.Net.FtpException("You are trying to connect to an SSH server that is not supported by UltimateFtp. Please use UltimateSftp or UltimateSshShellTelnet instead. It is available at http://www.components.example/component/sftp.net/", FtpExceptionStatus.InvalidResponse);
						}
					}
					response.ParseFirstLine(responseText, firstLineEnd);
					// A space after the code ends a one-line reply, and a hyphen opens a
					// multi-line one. For "230-Hello", the prefix becomes CRLF + "230 ", and the
					// reply ends at the first later line that starts with "230 ".
					char c = responseText[3];
					if (c == ' ')
					{
						parseState = 0;
						return response.Clone();
					}
					if (c != '-')
					{
						throw new Quatezo.Net.FtpException("Invalid FTP response (" + "A" + ").", FtpExceptionStatus.InvalidResponse);
					}
					lastLinePrefix = "\r\n" + response.Code + " ";
					parseState = 2;
				}
				// The search starts at the first CRLF, so a match is always a later line.
				// SetLastLine is given num + 2, which skips that CRLF.
				if (parseState == 2)
				{
					int num = responseText.IndexOf(lastLinePrefix, firstLineEnd);
					if (num >= 0)
					{
						parseState = 0;
						response.SetLastLine(responseText, num + 2);
						return response.Clone();
					}
				}
			}
		}

		/// <summary>
		/// Moves one line from pendingText into text, receiving more only when no LF is buffered.
		/// An LF alone also ends a line, and a CR before it is dropped. The line goes to
		/// OnCommandResponse and is appended with CRLF. Returns false when a one-second poll sees
		/// nothing. Throws once the buffer passes 65536 characters after a receive.
		/// </summary>
		private bool ReadLine(ref string text)
		{
			do
			{
				if (pendingText.Length > 0)
				{
					int num = pendingText.IndexOf("\n");
					if (num >= 0)
					{
						string line;
						if (num == 0)
						{
							line = "";
						}
						else if (pendingText[num - 1] == '\r')
						{
							line = pendingText.Substring(0, num - 1);
						}
						else
						{
							line = pendingText.Substring(0, num);
						}
						ftp.OnCommandResponse(line);
						text = text + line + "\r\n";
						pendingText = pendingText.Substring(num + 1);
						// Marks that the current reply has its first line; ReadResponse acts on
						// state 1.
						if (parseState == 0)
						{
							parseState = 1;
						}
						return true;
					}
				}
				int num2 = Receive(receiveBuffer, 1000000);
				if (num2 == 0)
				{
					ftp.TraceInformation(TraceEventType.Transfer, FtpTraceCategory.Info, "No response from the server.");
					return false;
				}
				pendingText += ftp.GetEncoding().GetString(receiveBuffer, 0, num2);
			}
			while (pendingText.Length <= 65536);
			throw new Quatezo.Net.FtpException("Invalid FTP response. Response is too long.", FtpExceptionStatus.InvalidResponse);
		}

		/// <summary>
		/// Returns 0 only when the poll times out. A zero-byte read means the server closed the
		/// connection, so it throws instead. Data goes into receiveBuffer.
		/// </summary>
		private int Receive(byte[] buffer, int microseconds)
		{
			if (!Poll(microseconds))
			{
				return 0;
			}
			int num = (secured ? secureSocket.Receive(receiveBuffer) : socket.Receive(receiveBuffer, 0, receiveBuffer.Length, SocketFlags.None));
			if (num == 0)
			{
				throw new Quatezo.Net.FtpException("The connection has been closed by the server.", FtpExceptionStatus.ConnectionClosed);
			}
			return num;
		}

		/// <summary>
		/// Drops a partly read reply, so the next ReadResponse starts fresh. Text already in
		/// pendingText is kept.
		/// </summary>
		public void Reset()
		{
			parseState = 0;
			response.Reset();
		}

		/// <summary>
		/// Always stores the types and callback. They take effect on the socket only while secured.
		/// A non-null callback sets the socket's MessageTypes. Removing a registered callback sets
		/// MessageTypes to None.
		/// </summary>
		public void SetSecureMessageHandler(SecureMessageTypes types, SecureMessageEventHandler callback)
		{
			messageCallback = callback;
			messageTypes = types;
			if (secured)
			{
				if (messageHandler == null)
				{
					if (callback != null)
					{
						messageHandler = new SecureMessageHandler(OnSecureMessage);
						secureSocket.MessageTypes = types;
					}
				}
				else if (callback != null)
				{
					secureSocket.MessageTypes = types;
				}
				else
				{
					messageHandler = null;
					secureSocket.MessageTypes = SecureMessageTypes.None;
				}
			}
		}

		/// <summary>
		/// Wraps the existing plain socket. secured must be true before SetSecureMessageHandler
		/// runs, because that method applies the types only on a secured connection. If
		/// Authenticate fails, secured is cleared and the secure socket is closed before the
		/// exception is rethrown.
		/// </summary>
		public void Secure(SecureSettings settings)
		{
			ftp.TraceInformation(TraceEventType.Verbose, FtpTraceCategory.Info, "Securing the connection...");
			secureSocket = new SecureSocket(socket);
			secured = true;
			SetSecureMessageHandler(messageTypes, messageCallback);
			secureSocket.Settings = settings;
			secureSocket.Timeout = ftp.Timeout;
			try
			{
				secureSocket.Authenticate();
			}
			catch (Exception)
			{
				secured = false;
				secureSocket.Close();
				throw;
			}
			ftp.TraceInformation(TraceEventType.Verbose, FtpTraceCategory.Info, "Connection secured.");
		}

		/// <summary>
		/// Sleeps 1 ms per pass; only completion or an exception from CheckTimeout ends the loop.
		/// </summary>
		private void WaitForCompletion(IAsyncResult asyncResult)
		{
			while (!asyncResult.IsCompleted)
			{
				ftp.CheckTimeout();
				System.Threading.Thread.Sleep(1);
			}
		}

		/// <summary>
		/// With DrainBeforeSend on, data already waiting on the connection is read and reported
		/// before the command goes out. Tracing happens after the send.
		/// </summary>
		public void Send(byte[] data)
		{
			if (ftp.Config.DrainBeforeSend)
			{
				DrainPendingData();
			}
			if (secured)
			{
				secureSocket.Send(data);
				TraceSentData(data);
			}
			else
			{
				socket.Send(data, 0, data.Length, SocketFlags.None);
				TraceSentData(data);
			}
		}

		private void TraceSentData(byte[] data)
		{
			if (IsPasswordCommand(data))
			{
				ftp.TraceInformation(TraceEventType.Transfer, FtpTraceCategory.Info, "Writing data: PASS ********");
				return;
			}
			ftp.TraceInformation(TraceEventType.Transfer, FtpTraceCategory.Info, "Writing data: ", data, 0, data.Length);
		}

		/// <summary>
		/// OR-ing with 0x20 lowercases ASCII letters, so "PASS ", "pass " and "Pass " all match.
		/// The fifth byte must be a space.
		/// </summary>
		private static bool IsPasswordCommand(byte[] data)
		{
			return data.Length >= 5
				&& (data[0] | 0x20) == 'p'
				&& (data[1] | 0x20) == 'a'
				&& (data[2] | 0x20) == 's'
				&& (data[3] | 0x20) == 's'
				&& data[4] == ' ';
		}

		public SocketBase Socket
		{
			get
			{
				return socket;
			}
		}

		/// <summary>
		/// Both endpoints come from the plain socket, even while secured.
		/// </summary>
		public EndPoint LocalEndPoint
		{
			get
			{
				return socket.LocalEndPoint;
			}
		}

		public EndPoint RemoteEndPoint
		{
			get
			{
				return socket.RemoteEndPoint;
			}
		}

		public SecureSocket SecureConnection
		{
			get
			{
				return secureSocket;
			}
		}

		/// <summary>
		/// The TLS session of the control connection, or null while it is not secured.
		/// </summary>
		public SslSession SslSession
		{
			get
			{
				return secured ? secureSocket.Session : null;
			}
		}

		/// <summary>
		/// Fills the byte tables used by SendAbort and SendNoop.
		/// </summary>
		static ControlConnection()
		{
			AbortCommand = new byte[10] { 255, 244, 255, 242, 65, 66, 79, 82, 13, 10 };
			NoopCommand = new byte[6] { 78, 79, 79, 80, 13, 10 };
		}
	}
}
