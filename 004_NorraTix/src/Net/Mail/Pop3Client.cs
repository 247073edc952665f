using System;
using System.Reflection;
using System.Net.Sockets;
using System.Text;
using System.IO;
using System.Net;
using System.Diagnostics;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Collections;
using System.Security.Cryptography;
using System.Threading;
using NorraTix.Security;
using NorraTix.Security.Cryptography;
using NorraTix.Net.Sspi;
using NorraTix.Net.Mime;
using System.ComponentModel;
using System.ComponentModel.Design;

using NorraTix.Diagnostics;
using NorraTix.Licensing.Mail;

namespace NorraTix.Net.Mail
{

	/// <summary>
	/// Pop3Client provides methods for communication with POP3 servers.
	/// </summary>
	[Description("Pop3Client provides methods for communication with POP3 servers.")]
	public class Pop3Client : Component {
		/// <summary>
		/// The default POP3 port.
		/// </summary>
		public const int DefaultPort = 110;
		internal const string Name = "Pop3Client";

		int _abTimeout = 3000;
		bool _isAborting = false;

		AsyncResultEx _objAsync; // the object that is executed asynchronously

		bool _isAuthenticated;

		MailClientAuthenticationMethod[] _pop3AuthTypes;
		MailClientAuthenticationMethod[] _pop3AuthTypesMirror;

		// Wether the class has connected to the pop3 server.
		bool _connected;

		// Network controller for POP3 transactions.
		NetControl _control;

		// A list of the POP3 extensions. This is the response to the CAPA command.
		string _pop3Extensions;

		Encoding _dataEncoding = Encoding.UTF8;
		// The socket factory that is current used by the class.
		INetworkSocketFactory _netfactory;

		// Indicates that the server sends broken line endings in multiline responses.
		bool _invalidEndingsFix = false;

		readonly object _sync = new object(); // The object to be used for synchronizing access to Pop3 object from multiple threads.
		int _staticId;

		// Set to true to accept a broken response as seen with Exchange servers.
		bool _errIgnoreInvalidEndings = false;
		// Used by synchronous methods to determine how long they've been running.
		//
		// '_operationTimeout' is the number of milliseconds after which synchronous
		// methods should time out.
		int _operationTimeout = 60000;
		int _timerStart;

		// Lock - wether the object is used.
		bool _syncLocked;

		// last GetMailboxInfo data
		Pop3MailboxInfo _pop3MailboxInfo;

		// Holds the result of last mail message that exist was searched for.
		int _mailMessageFound;

		// This member indicates what action the receiver thread should take when
		// the first response line is sent from the servers. If mline_ is 0, the
		// response is expected to contain only one line.  If mline_ is 1, the
		// response is expected to be multiline. If mline_ is 2, the response contains
		// data that should be handled as data from multiline resonse except
		// the first line.  If mline_ is 3, there's no response to the given command.
		// If mline_ is -1, the response will change state to Idle.
		int _mline;

		// Current state of the client.
		MailClientState _state;

		// Current transfer state.
		MailClientTransferState _transferState;

		// Number of bytes received for the current multiline response.
		long _bytesTotal;

		// Cached message lists.
		ArrayList _sizeList;
		ArrayList _uidList;
		Hashtable _uidTable;

		private bool _allowDuplicateUniqueIds = false;

		/// <summary>
		/// Occurs after a BeginConnect call has been completed.
		/// </summary>
		[Description("Occurs after a BeginConnect call has been completed.")]
		public event EventHandler<AsyncMethodCompletedEventArgs> ConnectCompleted;

		/// <summary>
		/// Occurs after a BeginAuthenticate call has been completed.
		/// </summary>
		[Description("Occurs after a BeginAuthenticate call has been completed.")]
		public event EventHandler<AsyncMethodCompletedEventArgs> AuthenticateCompleted;

		/// <summary>
		/// Occurs after a BeginListMessages call has been completed.
		/// </summary>
		[Description("Occurs after a BeginListMessages call has been completed.")]
		public event EventHandler<AsyncMethodCompletedEventArgs> ListMessagesCompleted;

		/// <summary>
		/// Occurs after a BeginDownloadMailMessage call has been completed.
		/// </summary>
		[Description("Occurs after a BeginDownloadMailMessage call has been completed.")]
		public event EventHandler<AsyncMethodCompletedEventArgs> DownloadMessageCompleted;

		/// <summary>
		/// Occurs after a BeginDisconnect call has been completed.
		/// </summary>
		[Description("Occurs after a BeginDisconnect call has been completed.")]
		public event EventHandler<AsyncMethodCompletedEventArgs> DisconnectCompleted;

		/// <summary>
		/// Occurs after a BeginDelete call has been completed.
		/// </summary>
		[Description("Occurs after a BeginDelete call has been completed.")]
		public event EventHandler<AsyncMethodCompletedEventArgs> DeleteCompleted;

		/// <summary>
		/// Occurs after a BeginGetMailboxInfo call has been completed.
		/// </summary>
		[Description("Occurs after a BeginGetMailboxInfo call has been completed.")]
		public event EventHandler<AsyncMethodCompletedEventArgs> GetMailboxInfoCompleted;

		/// <summary>
		/// Occurs after a BeginDownloadMailMessage call has been completed.
		/// </summary>
		[Description("Occurs after a BeginDownloadMailMessage call has been completed.")]
		public event EventHandler<AsyncMethodCompletedEventArgs> DownloadMailMessageCompleted;

		/// <summary>
		/// Occurs after a BeginDownloadMessageHeaders call has been completed.
		/// </summary>
		[Description("Occurs after a BeginDownloadMessageHeaders call has been completed.")]
		public event EventHandler<AsyncMethodCompletedEventArgs> DownloadMessageHeadersCompleted;

		/// <summary>
		/// Occurs after a BeginReadResponse call has been completed.
		/// </summary>
		[Description("Occurs after a BeginReadResponse call has been completed.")]
		public event EventHandler<AsyncMethodCompletedEventArgs> ReadResponseCompleted;

		/// <summary>
		/// Occurs after a BeginSendCommand call has been completed.
		/// </summary>
		[Description("Occurs after a BeginSendCommand call has been completed.")]
		public event EventHandler<AsyncMethodCompletedEventArgs> SendCommandCompleted;

		/// <summary>
		/// Occurs after a BeginUndelete call has been completed.
		/// </summary>
		[Description("Occurs after a BeginUndelete call has been completed.")]
		public event EventHandler<AsyncMethodCompletedEventArgs> UndeleteCompleted;

		/// <summary>
		/// Occurs when message list is downloading.
		/// </summary>
		[Description("Occurs when message list is downloading.")]
		public event Pop3MessageListProgressEventHandler MessageListProgress;

		/// <summary>
		/// Specifies the object used to marshal event-handler calls when they are rised.
		/// </summary>
		[DefaultValueAttribute(null)]
		[Description("Specifies the object used to marshal event-handler calls when they are rised.")]
		[CategoryAttribute("Behavior")]
		public ISynchronizeInvoke SynchronizingObject {
			get {
				if ((this._synchronizingObject == null) && this.DesignMode) {

					// Ask the designer host service for the root component to use for
					// marshalling. It does not matter if we later set SynchronizingObject.
					//
					IDesignerHost host = (IDesignerHost)this.GetService(typeof(IDesignerHost));
					if (host != null) {

						// Cast the object to an ISynchronizeInvoke interface.
						//
						object rootComponent = host.RootComponent;
						if ((rootComponent != null) && (rootComponent is ISynchronizeInvoke)) {
							this._synchronizingObject = (ISynchronizeInvoke)rootComponent;
						}
					}
				}
				return this._synchronizingObject;
			}
			set {
				this._synchronizingObject = value;
			}
		}

		ISynchronizeInvoke _synchronizingObject = null;

		/// <summary>
		/// Occurs when a command is sent to the server.
		/// </summary>
		[Description("Occurs when a command is sent to the server.")]
		public event CommandResponseEventHandler CommandResponse;

		/// <summary>
		/// Occurs when the state of the Pop3Client object is changed.
		/// </summary>
		[Description("Occurs when the state of the Pop3Client object is changed.")]
		public event MailClientStateChangedEventHandler StateChanged;

		/// <summary>
		/// Occurs when a block of data is sent or received.
		/// </summary>
		[Description("Occurs when a block of data is sent or received.")]
		public event Pop3ProgressEventHandler Progress;

		/// <summary>
		/// Occurs when an POP3 server's certificate was received and verified.
		/// </summary>
		[Description("Occurs when an POP3 server's certificate was received and verified.")]
		public event CertificateReceivedEventHandler CertificateReceived;

		/// <summary>
		/// Occurs when a client certificate is required by the POP3 server, or the one provided was not accepted.
		/// </summary>
		[Description("Occurs when a client certificate is required by the POP3 server, or the one provided was not accepted.")]
		public event CertificateRequiredEventHandler CertificateRequired;

		static Pop3MessageListOption ToPop3ListOptions(EnvelopeParts parts) {
			Pop3MessageListOption ret = (Pop3MessageListOption)0;
			if ((parts & EnvelopeParts.Size) != 0) ret |= Pop3MessageListOption.Length;
			if ((parts & EnvelopeParts.UniqueId) != 0) ret |= Pop3MessageListOption.MessageId;
			if ((parts & EnvelopeParts.SequenceNumber) != 0) ret |= Pop3MessageListOption.SequenceNumber;
			if ((parts & EnvelopeParts.FullHeaders) != 0) ret |= Pop3MessageListOption.Headers;
			
			return ret;
		}

		#region Constructors

		public Pop3Client(IContainer container) {
			if (container == null)
				throw new ArgumentNullException("container");
			ConstructorInit();
			container.Add(this);
		}
		
		void ConstructorInit() {
			if (Environment.OSVersion.Platform == PlatformID.WinCE)
				throw new NotSupportedException(MailMessages.WrongPlatform);
			UltimateLicenseManager.ValidateLicense();
			this._staticId = Interlocked.Increment(ref _nextUniqueId);
			ZeroVars();
		} // ConstructorInit()

		public Pop3Client() {
			ConstructorInit();
		} // Pop3Client()

		#endregion

		#region Methods as they appear in the interface

		/// <summary>
		/// Cancel any asynchronousoperation currenlty being performed on the Pop3Client object.
		/// </summary>
		public void Cancel() {
			lock (this._sync) {
				if (this._syncLocked && !this._isAborting) {
					this.ZeroTimeoutCounting();
					this._isAborting = true;
				}
			}
		}

		/// <overloads>Connect to a server.</overloads>
		/// <summary>
		/// Connects the instance to the server.
		/// </summary>
		/// <param name="serverName">Name of the server.</param>
		/// <returns>The response from the server that accepted the connection.</returns>
		public string Connect(string serverName)
		{
			return Connect(serverName, DefaultPort);
		}
		
		/// <summary>
		/// Connects the instance to the server.
		/// </summary>
		/// <param name="serverName">Name of the server.</param>
		/// <param name="serverPort">Port on the server.</param>
		/// <returns>The response from the server that accepted the connection.</returns>
		public string Connect(string serverName, int serverPort)
		{
			return Connect(serverName, serverPort, null, SecurityMode.Normal);
		}
		
		/// <summary>
		/// Connects the instance to the server.
		/// </summary>
		/// <param name="serverName">Name of the server.</param>
		/// <param name="serverPort">Port on the server.</param>
		/// <param name="security">Specifies the SSL security parameters.</param>
		public string Connect(string serverName, int serverPort, SecurityMode security) {
			var tlsParams = new TlsSslSecuritySettings();
			tlsParams.CertificateProvider = new UltimateCertificateProvider(this, OnCertificateRequired);
			tlsParams.CertificateValidator = new UltimateCertificateValidator(this, OnCertificateReceived);
			tlsParams.CommonName = serverName;
			return Connect(serverName, serverPort, tlsParams, security);
		}
		internal string Connect(string serverName, int serverPort, TlsSslSecuritySettings securitySettings, SecurityMode security) {
			if (serverName == null)
				throw new ArgumentNullException("serverName");
			serverName = serverName.Trim();
			if (serverName.Length == 0)
				throw new ArgumentException("Hostname cannot be empty.", "serverName");
			if (ProxySocket.IsValidHost(serverName) == false)
				throw new ArgumentException("Hostname is invalid.", "serverName");
			if (serverPort < 1 || serverPort > 65535 )
				throw new ArgumentOutOfRangeException("serverPort", serverPort, "Port is out of range of valid values.");

			// Lock the class as in use.
			this.AsyncBeginLck();

			try {
				try {
					// Prepare the class.
					this.ChangePop3TranState( MailClientState.Connecting );
					this.ZeroTimeoutCounting();

					string proxyInfo = this._netfactory != null ? this._netfactory.ToString() : "NONE";
					this.TraceLog(System.Diagnostics.TraceEventType.Information, LogCategory.Info, "Connecting to {0}:{1} through proxy {4} [{2} v{3} (Evaluation Version)].", serverName, serverPort, "UltimateMail", this.GetType().Assembly.GetName().Version, proxyInfo);

					// Try to connect to the server.
					this._control = new NetControl(this, _netfactory, serverName, serverPort);
					this._serverName = serverName;

					// Start an SSL/TLS connection since we're connecting on the secure port or the explicit security was required.
					if (security == SecurityMode.Secured) {
						securitySettings = securitySettings == null ? new TlsSslSecuritySettings() : securitySettings.Clone();
						if (string.IsNullOrEmpty(securitySettings.CommonName))
							securitySettings.CommonName = _serverName;
						this._control.SecureConnection(securitySettings);
						_isSecured = true;
					} // TLS / SSL

					// Reading response [Entering Authorization state]
					this.ChangePop3TranState(MailClientState.Reading);
					string code;
					string welcome = this.ProcessResponseLine(false, false, out code);
					this._welcome = welcome;

					// Fix response processing in case Micorosoft Exchange POP3 service is used
					this._errIgnoreInvalidEndings = welcome.IndexOf("Exchange Server") >= 0;
					this._invalidEndingsFix = welcome.IndexOf("Exchange 2000") >= 0;

					// Try getting a timestamp from the server
					Regex re = new Regex(@"(<[^>]+>)");
					Match match = re.Match(welcome);
					if (match.Success && match.Groups.Count == 2) {
						this._timestamp = match.Groups[1].Value;
						if (this._timestamp.Length <= 2)
							this._timestamp = null;
					}

					// After connection, we send the CAPA command, to see what extensions the
					// server supports.
					this.SendCapabilitiesCommand();

					this._connected = true;

					// If this is an explicit secure login go into TLS mode.
					if (security == SecurityMode.Explicit) {
						RealSecure(securitySettings);
					}

					// Class is no longer in use.
					this.AsyncEndLck();

				
					return welcome;

				} catch (SocketException e) {
					this.CloseConn();
					throw new Pop3Exception(e.Message, e, MailClientExceptionStatus.SocketError);
				} catch (ProxySocketException e) {
					this.CloseConn();
					MailClientExceptionStatus exceptStatus;
					switch (e.Status) {
					case ProxySocketExceptionStatus.ConnectionFailed:
						exceptStatus = MailClientExceptionStatus.ConnectionFailed;
						break;
					case ProxySocketExceptionStatus.ConnectionClosed:
						exceptStatus = MailClientExceptionStatus.ConnectionClosed;
						break;
					case ProxySocketExceptionStatus.NotResolved:
						exceptStatus = MailClientExceptionStatus.UnknownHost;
						break;
					default:
						exceptStatus = MailClientExceptionStatus.SocketError;
						break;
					} // switch
					throw new Pop3Exception(e.Message, e, exceptStatus);
				} catch {
					this.CloseConn();
					throw;
				}
			} catch (Exception ex) {
				HandleException(ex);
				throw;
			}
		}

		
		/// <summary>
		/// Mark a message as deleted in the message list.
		/// </summary>
		/// <param name="sequenceNumber">The sequence number of the  message that is to be deleted.</param>
		public void Delete(int sequenceNumber)
		{
			if ( sequenceNumber <= 0 )
				throw new ArgumentOutOfRangeException("sequenceNumber", sequenceNumber, "Specified sequence number is out of range. Must be greater than 0 and less than Int32.MaxValue.");
				
			// Lock the class as in use by this thread.
			this.AsyncBeginLck();

			try {
				this.EnsureAuthenticated();
			
				this.RunCommand("DELE " + sequenceNumber, false);

				// Clear cached status of mail message existance on the server.
				this._pop3MailboxInfo = null;

				if (this._uidList != null) 
				{
					Pop3Message mm;
					mm = this._uidTable[sequenceNumber] as Pop3Message;
					if (mm != null) {
						this._uidTable.Remove(sequenceNumber);
						this._uidList.Remove(mm);
					}
				} // if

				if (this._sizeList != null) 
				{
					for(int i = 0; i < this._sizeList.Count; i++) {
						Pop3Message mm = (Pop3Message)this._sizeList[i];
						if (mm.SequenceNumber == sequenceNumber) {
							this._sizeList.RemoveAt(i);
							i--;
						} // if
					} // for
				} // if
			} catch (Exception ex) {
				HandleException(ex);
				throw;
			} finally {
				// Class is no longer in use by this thread.
				this.AsyncEndLck();
			}
		}


		/// <summary>
		/// Closes the conection that the Pop3Client instance has to the server.
		/// </summary>
		/// <returns>The last response from the server.</returns>
		public string Disconnect() {
			return Disconnect(false);
		}
		public string Disconnect(bool rollbackChanges) {
			// Lock the class as in use by this thread.
			this.AsyncBeginLck();

			try {
				if (this._state == MailClientState.Disconnected) {
					// The object was already disconnected - lets say that the Disconnect method
					// completed successfully.
					this.AsyncEndLck();
					return System.String.Empty;
				}
				try {
					if (this._state == MailClientState.Idle) {
						// Should do RSET and QUIT only if the object is in Idle state.
						if (rollbackChanges && _isAuthenticated) {
							this.RunCommand("RSET", false);
						}
						return this.RunCommand("QUIT", true);
					} // if
				} catch (InvalidOperationException) {
				} catch (Pop3Exception) {
				} finally {
					this.CloseConn();
				} // try..catch

				return "";
			} catch (Exception ex) {
				HandleException(ex);
				throw;
			}
		}
	

		protected override void Dispose(bool disposing)  {    
			// Set the state of the class to Disposed
			MailClientState old;
			lock (this._sync) {
				if (this._state != MailClientState.Disposed) {
					old = this._state;
					this._state = MailClientState.Disposed;
					OnStateChanged(new MailClientStateChangedEventArgs(old, MailClientState.Disposed));
				} // if
			}
			
			// If called from Dispose, we can close all connections. Otherwise
			// (if called from the object's destructor) we cannot, and we don't
			// have to.
			if (disposing) {
				this.CloseConn();
			} else {
				ZeroVars();
			}
		}
		
		~Pop3Client() {
			Dispose(false);
		}

		/// <summary>
		/// Gets information about the mailbox that is currently selected.
		/// </summary>
		/// <returns>A Pop3MailboxInfo containing the information about the mailbox..</returns>
		public Pop3MailboxInfo GetMailboxInfo()
		{
			// Check if we've already gotten the mailbox info.
			if (this._pop3MailboxInfo == null) {
				// Lock the class as in use by this thread.
				this.AsyncBeginLck();
		
				int msgsCount;
				long mboxSize;
				try {
					// Get the status.
					this.EnsureAuthenticated();
					EnsureAuthenticated();
					PUtils.FromIntLong(RunCommand("STAT", false), out msgsCount, out mboxSize);
				} catch (Exception ex) {
					HandleException(ex);
					throw;
				} finally {
					// Class is no longer in use by this thread.
					this.AsyncEndLck();
				}
					
				this._pop3MailboxInfo = new Pop3MailboxInfo(mboxSize, msgsCount);
			} // if
			
			return this._pop3MailboxInfo;
		}

		public MailMessage DownloadMailMessage(int sequenceNumber) {
			return new MailMessage(GetMimeMessage(sequenceNumber));
		}
		

		/// <summary>
		/// Get the full (bytestuff decoded) message text and save it to a file.
		/// </summary>
		/// <param name="sequenceNumber">The sequence number of the message that is to be downloaded.</param>
		/// <param name="fileName">The name (including full path) of the file where the message is to be saved.</param>
		/// <returns>The number of bytes received from the server.</returns>
		public long DownloadMessage(int sequenceNumber, string fileName) {
			if ( sequenceNumber <= 0 )
				throw new ArgumentOutOfRangeException("sequenceNumber", sequenceNumber, "Specified sequence number is out of range. Must be greater than 0 and less than Int32.MaxValue.");
			if (fileName == null)
				throw new ArgumentNullException("fileName");
			if (fileName.Length == 0)
				throw new ArgumentException("Path cannot be empty.", "fileName");
				
			using (Stream fs = File.Create(fileName))
				return DownloadMessage(sequenceNumber, fs);
		}


		/// <summary>
		/// Downloads the headers of the message. This method uses POP3 command "TOP".
		/// </summary>
		/// <param name="sequenceNumber">The sequence number of the message that is to be downloaded.</param>
		/// <param name="output">The stream where the message is to be saved.</param>
		/// <returns>The number of bytes received from the server.</returns>
		public long DownloadMessageHeaders(int sequenceNumber, Stream output) {
			if ( sequenceNumber <= 0 )
				throw new ArgumentOutOfRangeException("sequenceNumber", sequenceNumber, "Specified sequence number is out of range. Must be greater than 0 and less than Int32.MaxValue.");
			if (output == null)
				throw new ArgumentNullException("output");
			if (!output.CanWrite)
				throw new IOException("Stream is not writable.");

			// Lock the class as in use by this thread.
			this.AsyncBeginLck();

			try {
				this.EnsureAuthenticated();

				MemoryStream ms = this.DownloadMessageHeaders(sequenceNumber);
				
				int cnt = (int)ms.Length;
				byte[] data = ms.GetBuffer();
				// Loop searching for the CRLFCRLF that seperates headers from body.
				for (int i = 0; i < cnt - 4; i++) {
					if (data[i] == '\r' && data[i + 1] == '\n' && data[i + 2] == '\r' && data[i + 3] == '\n') {
						cnt = i + 2;
						break;
					}
				}
				output.Write(data, 0, cnt);
				ms.Close();

				return (long)cnt;
			} catch (Exception ex) {
				HandleException(ex);
				throw;
			} finally {
				// Class is no longer in use by this thread.
				this.AsyncEndLck();
			}
		}

		public Pop3Message DownloadMailMessage(int sequenceNumber, EnvelopeParts parts) {
			return DownloadMailMessage(sequenceNumber, ToPop3ListOptions(parts));
		}

		internal Pop3Message DownloadMailMessage(int sequenceNumber, Pop3MessageListOption fields) {
			if ( sequenceNumber <= 0 )
				throw new ArgumentOutOfRangeException("sequenceNumber", sequenceNumber, "Specified sequence number is out of range. Must be greater than 0 and less than Int32.MaxValue.");
			if (fields == 0)
				throw new ArgumentException("No fields specified.", "fields");

			// Lock the class as in use by this thread.
			this.AsyncBeginLck();

			try {
				this.EnsureAuthenticated();

				string uniqueId = null;
				long messageSize = 0;

				// Get the size of the message.
				if ((fields & Pop3MessageListOption.Length) == Pop3MessageListOption.Length || (fields & Pop3MessageListOption.SequenceNumber) == Pop3MessageListOption.SequenceNumber) {
					messageSize = this.GetMessageLength(sequenceNumber);
				} // if
				
				// Get the message UID.
				if ((fields & Pop3MessageListOption.MessageId) == Pop3MessageListOption.MessageId || messageSize == -1) {
					uniqueId = this.RetrieveMuid(sequenceNumber);
				} // if

				
				Pop3Message pop3MessageNew = (fields & Pop3MessageListOption.Headers) == Pop3MessageListOption.Headers ? this.DownloadMessageHeaders(sequenceNumber, uniqueId, messageSize) : new Pop3Message(sequenceNumber, uniqueId, messageSize);

				pop3MessageNew.ApplyFields(fields);
				
				return pop3MessageNew;
			} catch (Exception ex) {
				HandleException(ex);
				throw;
			} finally {
				// Class is no longer in use by this thread.
				this.AsyncEndLck();
			}
		}

		
		private long GetMessageLength(int sequenceNumber) {
			if (this._sizeList != null) {
				for (int j = 0; j < this._sizeList.Count; j++) {
					Pop3Message pop3 = (Pop3Message)this._sizeList[j];
					if (pop3.SequenceNumber == sequenceNumber) {
						return pop3.Size;
					} // if
				} // for
			} // if

			int mesnum;
			long mlen;
			PUtils.FromIntLong(RunCommand("LIST " + sequenceNumber, false), out mesnum, out mlen);
				
			if (mesnum != sequenceNumber)
				throw new Pop3Exception("Message number mismatch.", MailClientExceptionStatus.InvalidResponse);
				
			return mlen;
		}

		/// <summary>
		/// Downloads a list of e-mail messages (level of information: +size +uniqueid).
		/// </summary>
		/// <returns>The messages that were listed.</returns>
		public Pop3MessageCollection ListMessages()
		{
			return ListMessages(Pop3MessageListOption.Fast);
		}
		
		public Pop3MessageCollection ListMessages(EnvelopeParts parts) {
			return ListMessages(ToPop3ListOptions(parts));
		}
		
		internal Pop3MessageCollection ListMessages(Pop3MessageListOption fields)
		{
			if (fields == 0)
				throw new System.ArgumentException("No fields specified.", "fields");
				
			// Lock the class as in use by this thread.
			AsyncBeginLck();
		
			try {
				EnsureAuthenticated();

				// Make certain that the needed parts of the message list are downloaded.
				ArrayList uidList = null;
				ArrayList sizeList = null;

				if ((fields & Pop3MessageListOption.MessageId) == Pop3MessageListOption.MessageId) {
					uidList = IntProcessMessageUidList();
				} // if

				// Check to see if this operation has been aborted.
				lock (this._sync) {
					if (this._isAborting) {
						throw new Pop3Exception("The operation was aborted.", MailClientExceptionStatus.OperationCancelled);
					} // if
				} // lock

				// Only retrieve the message size list if the uid data was not
				// downloaded or the size was asked for.
				if (uidList == null || (fields & Pop3MessageListOption.Length) == Pop3MessageListOption.Length) {
					sizeList = IntProcessMessageSizeList();
				} // if

				// Check to see if this operation has been aborted.
				lock (this._sync) {
					if (this._isAborting) {
						throw new Pop3Exception("The operation was aborted.", MailClientExceptionStatus.OperationCancelled);
					} // if
				} // lock

				// New list that is to be filled in.
				Pop3MessageCollection list = new Pop3MessageCollection();
				
				// At this point, at least one of the lists should be downloaded.
				if (uidList == null) {
					uidList = sizeList;
					sizeList = null;
				} // if

				// Copy the list of messages into our strongly typed collection.
				bool allowDuplicates = this._allowDuplicateUniqueIds; 
				if (sizeList == null) {
					for (int i = 0; i < uidList.Count; i++) {
						Pop3Message pop3 = (Pop3Message)uidList[i];
						pop3 = (fields & Pop3MessageListOption.Headers) == Pop3MessageListOption.Headers ? this.DownloadMessageHeaders(pop3.SequenceNumber, pop3.UniqueId, pop3.Size) : new Pop3Message(pop3.SequenceNumber, pop3.UniqueId, pop3.Size);
						pop3.ApplyFields(fields);
						list.AddInternal(pop3, allowDuplicates);
					} // for
				} else {
					// Both uidList and sizeList may have information that the
					// other one doesn't know about. We merge the lists at this
					// point.

					int uidIdx = 0;
					int sizeIdx = 0;

					int minCount = uidList.Count < sizeList.Count ? uidList.Count : sizeList.Count;
					
					// Loop until we have consumed at least one of the lists.
					while (uidIdx < uidList.Count && sizeIdx < sizeList.Count) {

						// Check to see if this operation has been aborted.
						lock (this._sync) {
							if (this._isAborting) {
								throw new Pop3Exception("The operation was aborted.", MailClientExceptionStatus.OperationCancelled);
							} // if
						} // lock

						Pop3Message uid = (Pop3Message)uidList[uidIdx];
						Pop3Message size = (Pop3Message)sizeList[sizeIdx];

						int sequence1 = uid.SequenceNumber;
						int sequence2 = size.SequenceNumber;

						// If we found corresponding items in both lists, combine
						// the items and add them to the output list.
						if (sequence1 == sequence2) {
							// Only download headers for items present in both lists.
							Pop3Message pop3;
							if ((fields & Pop3MessageListOption.Headers) == Pop3MessageListOption.Headers) {
								// Check to see if this operation has been aborted.
								lock (this._sync) {
									if (this._isAborting) {
										throw new Pop3Exception("The operation was aborted.", MailClientExceptionStatus.OperationCancelled);
									} // if
								} // lock
								OnMessageListProgress(new Pop3MessageListProgressEventArgs(minCount, uidIdx));
								pop3 = this.DownloadMessageHeaders(sequence1, uid.UniqueId, size.Size);
							} else {
								pop3 = new Pop3Message(sequence1, uid.UniqueId, size.Size);
							}

							pop3.ApplyFields(fields);

							list.AddInternal(pop3, allowDuplicates);
							uidIdx++;
							sizeIdx++;
						} else if (sequence1 < sequence2) {
							uidIdx++;
						} else {
							sizeIdx++;
						} // if...else
					} // while

				} // if...else

				return list;
			} catch (Exception ex) {
				HandleException(ex);
				throw;
			} finally {
				// Class is no longer in use by this thread.
				this.AsyncEndLck();
			}
		}
		
		internal MimeMessage GetMimeMessage(int sequenceNumber) {
			// Use memory stream on purpose, as the calling thread should not
			// lock and handle the send operation on the stream.
			MemoryStream ms = new MemoryStream();
			DownloadMessage(sequenceNumber, ms);
			ms.Position = 0;
			MimeMessage builder = new MimeMessage();
			if (_acceptInvalidMime)
				builder.Settings |= MimeEntitySettings.IgnoreUnparsableHeaders;
			if (_acceptInvalidMime)
				builder.Settings |= MimeEntitySettings.IgnoreUnparsableSignatures;
			builder.Load(ms);
			return builder;
		}

		/// <summary>
		/// Log in to a POP3 server using Kerberos V5 GSS-API password encryption.
		/// </summary>
		/// <param name="userName">Username.</param>
		/// <param name="password">Password.</param>
		/// <param name="domainName">Domain name.</param>
		public void Authenticate(string userName, string password, string domainName) {
			AsyncBeginLck();
			try {
				EnsureConnected();
				
				// Check if already authenticated.
				if (_isAuthenticated)
					throw new InvalidOperationException("Already authenticated.");
				
				// Check if the asked authentication method is supported on the server.
				if (Array.IndexOf(_pop3AuthTypes, MailClientAuthenticationMethod.SaslKerberosGssApi, 0, _pop3AuthTypes.Length) < 0)
					throw new Pop3Exception(string.Format(CultureInfo.InvariantCulture, "Authentication method '{0}' is not supported by the server. You should use the 'Auto' method or another supported method. To get the supported methods, use the SupportedAuthenticationMethods properties.", MailClientAuthenticationMethod.SaslKerberosGssApi), MailClientExceptionStatus.OperationFailed);
				

				// Log into the server.
				ActualLogin(userName, password, MailClientAuthenticationMethod.SaslKerberosGssApi, GssApiAuthenticationInfo.Create(SspiAuthenticationMethod.Pop3GssApi, null, userName, password, domainName));
			} catch (Exception ex) {
				HandleException(ex);
				throw;
			} finally {
				AsyncEndLck();
			}
		}

		/// <overloads>Authenticates the user on the Pop3 server.</overloads>
		/// <summary>
		/// Logs the user into the server using the specified authentication method.
		/// </summary>
		/// <param name="method">The authentication method to be used to login.</param>
		public void Authenticate(MailClientAuthenticationMethod method) {
			if (method == MailClientAuthenticationMethod.Auto) {
				// Prefer Kerberos, then NTLM.
				if (Array.IndexOf(_pop3AuthTypes, MailClientAuthenticationMethod.SaslKerberosGssApi, 0, _pop3AuthTypes.Length) >= 0) {
					method = MailClientAuthenticationMethod.SaslKerberosGssApi;
				} else if (Array.IndexOf(_pop3AuthTypes, MailClientAuthenticationMethod.SaslNtlm, 0, _pop3AuthTypes.Length) >= 0) {
					method = MailClientAuthenticationMethod.SaslNtlm;
				}
			}

			switch (method) {
			case MailClientAuthenticationMethod.SaslKerberosGssApi:
			case MailClientAuthenticationMethod.SaslNtlm:
				// Lock the class as in use by this thread.
				this.AsyncBeginLck();

				try {
					this.EnsureConnected();
					
					// Check if already authenticated.
					if (this._isAuthenticated)
						throw new System.InvalidOperationException("Already authenticated.");
					
					// Check if the asked authentication method is supported on the server.
					if (Array.IndexOf(this._pop3AuthTypes, method, 0, _pop3AuthTypes.Length) < 0)
						throw new Pop3Exception(string.Format(CultureInfo.InvariantCulture, "Authentication method '{0}' is not supported by the server. Consider using 'Auto' or use another method from the list returned by GetSupportedAuthenticationMethods.", method), MailClientExceptionStatus.OperationFailed);
					
					// Log into the server.
					this.ActualLogin(null, null, method, null);
				} catch (Exception ex) {
					HandleException(ex);
					throw;
				} finally {
					AsyncEndLck();
				}

				return;
			}
			throw new Pop3Exception(string.Format("You have to specify username and password for '{0}' authentication method.", method), MailClientExceptionStatus.OperationFailed);
		
		}

		/// <summary>
		/// Logs the user into the server using the default authentication method.
		/// </summary>
		/// <exception cref="Pop3Exception"></exception>
		/// <param name="userName">User's username</param>
		/// <param name="password">User's password</param>
		public void Authenticate(string userName, string password) {
			Authenticate(userName, password, MailClientAuthenticationMethod.Auto);
		}

		/// <summary>
		/// Logs the user into the server using the specified authentication method.
		/// </summary>
		/// <exception cref="Pop3Exception"></exception>
		/// <param name="userName">User's username</param>
		/// <param name="password">User's password</param>
		/// <param name="method">The authentication method to be used to login.</param>
		public void Authenticate(string userName, string password, MailClientAuthenticationMethod method) {
			if (userName == null)
				throw new ArgumentNullException("userName");
			if (userName.Trim().Length == 0)
				throw new ArgumentException("String cannot have zero length.", "userName");
			if (password == null)
				throw new ArgumentNullException("password");
			if (password.Trim().Length == 0)
				throw new ArgumentException("String cannot have zero length.", "password");

			// Lock the class as in use by this thread.
			this.AsyncBeginLck();

			try {
				this.EnsureConnected();
				
				// Check if already authenticated.
				if (this._isAuthenticated)
					throw new System.InvalidOperationException("Already authenticated.");
				
				// With the Auto method, pick the best method supported by the server.
				if (method == MailClientAuthenticationMethod.Auto) {
					if (Array.IndexOf(this._pop3AuthTypes, MailClientAuthenticationMethod.SaslCramMd5, 0, _pop3AuthTypes.Length) >= 0) {
						// CRAM-MD5 is best method for now.
						this.ActualLogin(userName, password, MailClientAuthenticationMethod.SaslCramMd5, null);
					} else if (Array.IndexOf(this._pop3AuthTypes, MailClientAuthenticationMethod.SaslDigestMd5, 0, _pop3AuthTypes.Length) >= 0) {
						// Otherwise, check if the server supports DIGEST-MD5.
						this.ActualLogin(userName, password, MailClientAuthenticationMethod.SaslDigestMd5, null);
					} else if (Array.IndexOf(this._pop3AuthTypes, MailClientAuthenticationMethod.Apop, 0, _pop3AuthTypes.Length) >= 0) {
						// Otherwise, check if the server supports APOP.
						this.ActualLogin(userName, password, MailClientAuthenticationMethod.Apop, null);
					} else if (Array.IndexOf(this._pop3AuthTypes, MailClientAuthenticationMethod.SaslPlain, 0, _pop3AuthTypes.Length) >= 0) {
						this.ActualLogin(userName, password, MailClientAuthenticationMethod.SaslPlain, null);
					} else if (Array.IndexOf(this._pop3AuthTypes, MailClientAuthenticationMethod.SaslLogin, 0, _pop3AuthTypes.Length) >= 0) {
						this.ActualLogin(userName, password, MailClientAuthenticationMethod.SaslLogin, null);
					} else {
						// Use clear text.
						this.ActualLogin(userName, password, MailClientAuthenticationMethod.RegularClearText, null);
					}
				} else {
					// APOP is allowed whenever the server sent a timestamp.
					if (method != MailClientAuthenticationMethod.Apop || this._timestamp == null) {
						// Check if the asked authentication method is supported on the server.
						if (Array.IndexOf(this._pop3AuthTypes, method, 0, _pop3AuthTypes.Length) < 0)
							throw new Pop3Exception(string.Format(CultureInfo.InvariantCulture, "Authentication method '{0}' is not supported by the server. You should use the 'Auto' method or another supported method. To get the supported methods, use the SupportedAuthenticationMethods properties.", method), MailClientExceptionStatus.OperationFailed);
					}
					
					// Log into the server.
					this.ActualLogin(userName, password, method, null);
				}
			} catch (Exception ex) {
				HandleException(ex);
				throw;
			} finally {
				AsyncEndLck();
			}
		}

		/// <summary>
		/// Reads a response from an asynchronous command.
		/// </summary>
		/// <remarks>
		/// The Pop3Client instance must be syncrhonously locked before you can use this method.
		/// After that you have to send a command to the server using the SendCommand() method,
		/// you can then use this method to receive the response.
		/// </remarks>
		/// <returns>Null if there's no more response from the server, otherwise the response line (the response if not multiline).</returns>
		public string ReadResponse() {
			// Lock the class as in use by this thread.
			this.AsyncBeginLck();

			try {
				this.EnsureConnected();

				#region Exception if no response is expected; mline is set when you submit your request.
				if (this._mline < 0) {
					throw new InvalidOperationException("Not awaiting response.");
				}
				#endregion
			
				string s = this.ProcessResponseLineRaw();

				#region Command was sent 
				switch (this._mline) {
				case 0:
					InvokeResponseReadEvent(s);
					this.ChangePop3TranState(MailClientState.Idle);
					this._mline = -1;
					return s;
				case 1:
					// Extract the response line.
					InvokeResponseReadEvent(s);

					// Check if the line contains +OK, in which case the following is multi-line and we have to handle it differently.
					if (s.Length > 2 && s[0] == '+') {
						this.ChangePop3TranState(MailClientState.Reading);
						this.UpdateTransferState(MailClientTransferState.Downloading);
						this._mline = 2;
						return s;
					}

					this.ChangePop3TranState(MailClientState.Idle);
					this._mline = 3;
					return s;
				case 2:
					this._bytesTotal += s.Length + 2; // + 2 bytes for crlf
					OnProgress(new Pop3ProgressEventArgs(this._transferState, this._bytesTotal, s.Length + 2));
					break;
				case 3:
					this._mline = -1;
					return null;
				} // switch
				#endregion

				// Check if we're done reading the multi-line response.
				if (s.Length > 0 && s[0] == '.') {
					if (s.Length == 1) {
						this.UpdateTransferState(MailClientTransferState.None);
						this.ChangePop3TranState(MailClientState.Idle);
						this._mline = -1;

						return null;
					} // if
					
					// do bytestuffing removal if needed
					s = s.Substring(1);
				} // if

				return s;
			} catch (Exception ex) {
				HandleException(ex);
				throw;
			} finally {
				// Lock no longer used by this thread.
				this.AsyncEndLck();
			}
		}

		/// <overloads>Send a command to the server.</overloads>
		/// <summary>
		/// Sends command to the server.
		/// </summary>
		/// <param name="command">The command to be sent.</param>
		/// <param name="multiline">Indicates wether we're expecting a single line response or a 
		/// multiline response in asynchronous mode (normally used for special commands where the server
		/// sends no response at all).</param>
		public void SendCommand(string command, bool multiline) {
			if (command == null)
				throw new ArgumentNullException("command");
			if (command.Length == 0)
				throw new ArgumentException("Command has zero length.", "command");

			// Lock the class as in use by this thread.
			this.AsyncBeginLck();

			try {
				this.EnsureConnected();
				this.IntSendCommandToServer(command, null);
				this._mline = multiline ? 1 : 0;
				this._bytesTotal = 0;
			} catch (Exception ex) {
				HandleException(ex);
				throw;
			} finally {
				// Lock no longer used by this thread.
				this.AsyncEndLck();
			}
		} // SendCommand()

		/// <summary>
		/// Returns the name of the component.
		/// </summary>
		public override String ToString() {
			return Name;
		}


		/// <summary>
		/// Marks all messages as not-deleted in the message list.
		/// </summary>
		public void Undelete() {
			// Lock the class as in use by this thread.
			this.AsyncBeginLck();

			try {
				this.EnsureAuthenticated();
				this.RunCommand("RSET", false);

				// Clear mailMessageFound_ status.
				this._mailMessageFound = -1;
				
				// Clear cached status of mail message existance on the server.
				this._pop3MailboxInfo = null;

				// Clear lists, since they cannot be trusted anymore.
				this._uidList = null;
				this._uidTable = null;
				this._sizeList = null;
			} catch (Exception ex) {
				HandleException(ex);
				throw;
			} finally {
				// Lock no longer used by this thread.
				this.AsyncEndLck();
			}
		} // UnDelete()


		#endregion

		#region Private Members

		// Sends the command for getting capabilities
		void SendCapabilitiesCommand()
		{
			string pop3AuthTypes = this.RunCommand("CAPA", true, true);
			
			ArrayList supportedTypes = new ArrayList();
			supportedTypes.Add(MailClientAuthenticationMethod.RegularClearText);

			#region RunCommand("CAPA", ...)
			// Some servers do not support the CAPA command and answer it with an error.
			// For those servers APOP is not offered when the welcome line indicates
			// that it would not work.
			bool apopUnsupported = false;
			// Servers that did not answer CAPA and whose welcome line ends with '>'.
			apopUnsupported |= pop3AuthTypes == null && this._welcome.EndsWith(">");
			// Also a service from microsoft that does not support APOP.
			apopUnsupported |= pop3AuthTypes == null && this._welcome.StartsWith("Microsoft Windows POP3 Service");
			// APOP is offered when the server sent a timestamp.
			if (this._timestamp != null && !apopUnsupported) {
				supportedTypes.Add(MailClientAuthenticationMethod.Apop);
			}

			if (pop3AuthTypes == null) {
				this._pop3Extensions = "";
			} else {
				int receivedBytes;
				string line;
				long total = 0;
				StringBuilder ext = new StringBuilder();
				while ((line = this.GetResponseLine(out receivedBytes)) != null) {
					if (receivedBytes > 0) {
						total += receivedBytes;
						this.OnProgress(new Pop3ProgressEventArgs(this._transferState, total, receivedBytes));
					}

					ext.Append(line);
					ext.Append('\n');
				}
				this._pop3Extensions = ext.ToString();

				// Parse implementation type
				string implementationType = this.ParseExts("IMPLEMENTATION");

				// We need to check if the server supports SASL authentication
				string sasl = this.ParseExts("SASL");
				if (sasl != null) {
					sasl = " " + sasl.ToUpper(CultureInfo.InvariantCulture) + " ";
					
					if (sasl.IndexOf(" CRAM-MD5 ") >= 0) {
						supportedTypes.Add(MailClientAuthenticationMethod.SaslCramMd5);
					} // if
					
					if (sasl.IndexOf(" DIGEST-MD5 ") >= 0) {
						supportedTypes.Add(MailClientAuthenticationMethod.SaslDigestMd5);
					} // if
			
					if (sasl.IndexOf(" PLAIN ") >= 0) {
						// SASL PLAIN does not work with this server version.
						if (implementationType != "Ipswitch_IMail_8.0") {
							supportedTypes.Add(MailClientAuthenticationMethod.SaslPlain);
						}
					} // if
					
					if (sasl.IndexOf(" LOGIN ") >= 0) {
						// SASL LOGIN does not work with this server version.
						if (implementationType != "Ipswitch_IMail_8.0") {
							supportedTypes.Add(MailClientAuthenticationMethod.SaslLogin);
						}
					} // if
					
					if (sasl.IndexOf(" NTLM ") >= 0) {
						supportedTypes.Add(MailClientAuthenticationMethod.SaslNtlm);
					} // if
					
					if (sasl.IndexOf(" GSSAPI ") >= 0) {
						supportedTypes.Add(MailClientAuthenticationMethod.SaslKerberosGssApi);
					} // if
					 
				} // if
			}


			this._pop3AuthTypes = (MailClientAuthenticationMethod[])supportedTypes.ToArray(typeof(MailClientAuthenticationMethod));
			#endregion
			this._pop3AuthTypesMirror = (MailClientAuthenticationMethod[])this._pop3AuthTypes.Clone();
		} // SendCapabilitiesCommand()

		// Throws if the client is not connected or the user has not logged in.
		void EnsureAuthenticated()
		{
			EnsureConnected();
			if (!this._isAuthenticated)
				throw new Pop3Exception("The operation cannot be performed before a successful login.", MailClientExceptionStatus.OperationFailed);
		} // EnsureAuthenticated()

		void EnsureConnected()
		{
			if (!this._connected)
				throw new InvalidOperationException("Not connected to the server.");
		} // EnsureConnected()

		// Throws a Pop3Exception if the operation timeout has elapsed since the timer was
		// last reset, or if the abort timeout has elapsed while an abort is pending.
		internal void EnsureTimeout()
		{
			lock (this._sync) {
				int timeout = System.Environment.TickCount - this._timerStart;
				
				// Check the normal timeout.
				if (this._operationTimeout > 0 && timeout > this._operationTimeout) {
					throw new Pop3Exception("Timeout exceeded.", MailClientExceptionStatus.Timeout);
				} // if
				
				// Check the timeout when an async operation was cancelled.
				if (this._isAborting && this._abTimeout > 0 && timeout > this._abTimeout) {
					throw new Pop3Exception("The operation was aborted.", MailClientExceptionStatus.OperationCancelled);
				} // if
			} // lock
		} // EnsureTimeout()


		string RunCommand(string command, bool multiline) {
			this.IntSendCommandToServer(command, null);

			string code;
			return ProcessResponseLine(multiline, false, out code);
		}

		/// <summary>
		/// Executes Command.
		/// </summary>
		/// <param name="command">The command sent to the server.</param>
		/// <param name="multiline">Wether the response is multiline (true) or if only one line is to be expected (false).</param>
		/// <param name="dontThrow">Wether to throw an exception if the command fails.</param>
		/// <returns>If the command is successfull, the server response is returned.</returns>
		string RunCommand(string command, bool multiline, bool dontThrow)
		{
			this.IntSendCommandToServer(command, null);
        
			string code;
			return this.ProcessResponseLine(multiline, dontThrow, out code);
		} // RunCommand()

		// Executes Command. The first parameter is the actual command - the server will
		// respond as usual. The second parameter is the command you want to be reported
		// to the CommandResponse event. Useful for sending plain text passwords.
		void RunCommand(string command, string reportCommand, bool multiline)
		{
			this.IntSendCommandToServer(command, reportCommand);
         
			string code;
			this.ProcessResponseLine(multiline, false, out code);
		} // RunCommand()

		// Calculate the MD5 APOP digest based on the timestamp received from the pop3 server.
		//
		// Parameters:
		//		secret		- the password
		//		timestamp   - the processed timestamp received from the pop3 server
		static string ToApopDigest(byte[] secret, byte[] timestamp) {
			byte[] data = new byte[timestamp.Length + secret.Length];
			Array.Copy(timestamp, 0, data, 0, timestamp.Length);
			Array.Copy(secret, 0, data, timestamp.Length, secret.Length);

			using (MD5 md5 = MD5.Create())

				// Calculate the md5 hash code.
				return BitConverter.ToString(md5.ComputeHash(data)).Replace("-", "").ToLower(CultureInfo.InvariantCulture);
		}

		SocketException InternalCheckState() {
			// Lock the class as in use by this thread.
			AsyncBeginLck();
			
			try {
				// Make certain that we are connected.
				this.EnsureConnected();
				
				// Check the state of the socket
				INetworkSocket s = this._control.NetSocket;
				if (s is ProxySocket) {
					ProxySocket prxSock = (ProxySocket)s;
					System.Net.Sockets.Socket socket = prxSock.Socket;
					
					// Save the current status of the socket..
					bool oldState = socket.Blocking;
					// Check socket by sending 0 bytes.
					try {
						socket.Blocking = false;
						socket.Send(new byte[1], 0, SocketFlags.None);
					} catch (SocketException e) {
						switch (e.SocketErrorCode) {
						case SocketError.WouldBlock: /* WSAEWOULDBLOCK */
							// The send would block, which means the connection is still alive.
							break;
						default:
							// Other kind of error - we assume that the connection has been closed.
							CloseConn();
							return e;
						} // switch
					} // try..catch

					socket.Blocking = oldState;
				} else {
					// Network provider does not support Connection state - check if the socket
					// has closed its connection.
					if (s.GetConnectionState() != SocketState.Connected) {
						return new SocketException((int)SocketError.ConnectionReset);
					} // if
				} // if

				return null;
			} catch (Exception ex) {
				HandleException(ex);
				throw;
			} finally {
				// Lock no longer used by this thread.
				AsyncEndLck();
			}
		} // InternalCheckState()

		string ParseExts(string extension) {
			RegexOptions reOptions = RegexOptions.IgnoreCase | RegexOptions.Multiline;
			Regex re = new Regex(
					String.Format(
					CultureInfo.InvariantCulture,
					"^{0}(?:\\x20(.*))?$", extension
					)
					, reOptions
					);
			Match m = re.Match(this._pop3Extensions);
			if (!m.Success)
				return null;
			return m.Result("$1");
			
		} // ParseExts()

		private MemoryStream DownloadMessageHeaders(int sequenceNumber) {
			MemoryStream ms = new MemoryStream();
			RunCommand("TOP " + sequenceNumber + " 1", true);
            
			ProcessMultiline(ms);

			ms.WriteByte((byte)'\r');
			ms.WriteByte((byte)'\n');

			ms.Position = 0;
			
			return ms;
		}

		Pop3Message DownloadMessageHeaders(int sequenceNumber, string uniqueId, long length) {
			MemoryStream ms = this.DownloadMessageHeaders(sequenceNumber);
			MimeMessage msg;
			Exception ex = null;
			try {
				MimeMessage clientMsg = new MimeMessage();
				clientMsg.Settings = MimeEntitySettings.OnlyParseHeaders | MimeEntitySettings.IgnoreUnparsableHeaders;
				clientMsg.Load(ms);
				msg = clientMsg;
			} catch (MimeException x) {
				ex = x;
				msg = new MimeMessage();
				msg.Subject = "Unparsable headers.";
			}

			return new Pop3Message(sequenceNumber, uniqueId, length, msg, ex);
		}

		/// <summary>
		/// Get the full (bytestuff decoded) message text and save it to a stream.
		/// </summary>
		/// <param name="sequenceNumber">The sequence number of the message that is to be downloaded.</param>
		/// <param name="output">The stream where the message is to be saved.</param>
		/// <returns>The number of bytes received from the server.</returns>
		public long DownloadMessage(int sequenceNumber, Stream output) {
			if (output == null)
				throw new ArgumentNullException("output");
			if (!output.CanWrite)
				throw new IOException("Stream is not writable.");
			if (sequenceNumber <= 0)
				throw new ArgumentOutOfRangeException("sequenceNumber", sequenceNumber, "Specified sequence number is out of range. Must be greater than 0 and less than Int32.MaxValue.");

			// Lock the class as in use by this thread.
			this.AsyncBeginLck();

			try {
				this.EnsureAuthenticated();
				this.RunCommand("RETR " + sequenceNumber, true);
				
				long bytes = this.ProcessMultiline(output);
				
				return bytes;
			} catch (Exception ex) {
				HandleException(ex);
				throw;
			} finally {
				// Class is no longer in use by this thread.
				this.AsyncEndLck();
			}
		}

		
		private string RetrieveMuid(int sequenceNumber)
		{
			if (this._uidTable != null) {
				Pop3Message mm = this._uidTable[sequenceNumber] as Pop3Message;
				
				if (mm != null) {
					return mm.UniqueId;
				} // if
			} // if
			
			
			int mesnum;
			string uid;
			
			PUtils.FromIntUid(RunCommand("UIDL " + sequenceNumber, false), out mesnum, out uid);
			
			if (mesnum != sequenceNumber) {
				throw new Pop3Exception("Message number mismatch.", MailClientExceptionStatus.InvalidResponse);
			}
			
			return uid;
		} // RetrieveMuid()

		// Get the list of messages and their sizes from the server, if not
		// already present. No memory copying is performed.
		ArrayList IntProcessMessageSizeList()
		{
			// Return the current message size list if it is not
			// invalidated.
			ArrayList currentList = this._sizeList;
			if (currentList != null) {
				return currentList;
			}

			this.RunCommand("LIST", true);

			try {
				this.UpdateTransferState(MailClientTransferState.Downloading);
				
				string line;
				int receivedBytes;
				ArrayList messageList = new ArrayList();
				Pop3Exception exInvalid = null;

				#region MessageList
				long total = 0;
				do {
					line = this.GetResponseLine(out receivedBytes);

					if (receivedBytes > 0) {
						total += receivedBytes;
						OnProgress(new Pop3ProgressEventArgs(this._transferState, total, receivedBytes));
					}
					if (line != null && exInvalid == null) {
						try {
							int number;
							long mlen;

							PUtils.FromIntLong(line, out number, out mlen);
							messageList.Add(new Pop3Message(number, null, mlen));
						} catch (Pop3Exception x) {
							exInvalid = x;
						}
					}
				} while(line != null);

				// Report an invalid line once the whole response was read.
				if (exInvalid != null)
					throw exInvalid;
				this._sizeList = messageList;
				currentList = messageList;
				#endregion
			} finally {
				this.UpdateTransferState(MailClientTransferState.None);
			}
			
			return currentList;
		}

		/// <summary>
		/// Gets the list of messages and their unique IDs.
		/// </summary>
		ArrayList IntProcessMessageUidList()
		{
			// Return the current message uid list if it is not
			// invalidated.
			ArrayList currentList = this._uidList;
			if (currentList != null) {
				return currentList;
			} // if

			this.RunCommand("UIDL", true);

			try {
				this.UpdateTransferState(MailClientTransferState.Downloading);

				string line;
				int receivedBytes;
				ArrayList messageList = new ArrayList();
				Hashtable table = new Hashtable();
				Pop3Exception exInvalid = null;
				#region MessageList

				long total = 0;
				// Gather the list of sequence numbers and their UIDs
				do {
					line = this.GetResponseLine(out receivedBytes);

					if (receivedBytes > 0) {
						total += receivedBytes;
						this.OnProgress(new Pop3ProgressEventArgs(this._transferState, total, receivedBytes));
					}
					if (line != null && exInvalid == null) {
						try {
							int sequenceNumber;
							string uniqueId;

							PUtils.FromIntUid(line, out sequenceNumber, out uniqueId);

							Pop3Message pop3 = new Pop3Message(sequenceNumber, uniqueId, 0);
							messageList.Add(pop3);
							
							table[sequenceNumber] = pop3;
						} catch (Pop3Exception x) {
							exInvalid = x;
						}
					}
				} while(line != null);

				// Report an invalid line once the whole response was read.
				if (exInvalid != null)
					throw exInvalid;

				this._uidList = (ArrayList)messageList;
				this._uidTable = table;
				currentList = (ArrayList)messageList;
				#endregion
			} finally {
				this.UpdateTransferState(MailClientTransferState.None);
			}

			return currentList;
		} // IntProcessMessageUidList()

		// Read a potentially multi-line response, writing it all to a stream.
		long ProcessMultiline(Stream output)
		{
			try {
				this.UpdateTransferState(MailClientTransferState.Downloading);
				
				Pop3ReceiverDestuffingStream st = new Pop3ReceiverDestuffingStream(output);
				
				st.FixInvalidEndings = this._invalidEndingsFix;
				
				long bytes = 0;
				
				// Download all bytes destuffed to the output stream.
				do {
					// Check if currently aborting since this method would use
					// a lot of time.
					if (this._isAborting) {
						throw new Pop3Exception("The operation was aborted.", MailClientExceptionStatus.OperationCancelled);
					} // if
					if (this._state == MailClientState.Disposed) {
						throw new ObjectDisposedException(Pop3Client.Name);
					} // if
	
					// Reset timeout.
					this.ZeroTimeoutCounting();
					
					int rc = this._control.ReceiveData(st, this._errIgnoreInvalidEndings);

					bytes += rc;
					 
					if (rc > 0) {
						OnProgress(new Pop3ProgressEventArgs(this._transferState, bytes, rc));
					} // if
				} while(!st.EndSeen);

				this.UpdateTransferState(MailClientTransferState.None);
				this.ChangePop3TranState(MailClientState.Idle);
			
				st.Flush();
				st.ResetEndSeen();

				return bytes;
			} catch (Pop3Exception x) {
				if (x.Status == MailClientExceptionStatus.ConnectionClosed) {
					this.CloseConn();
				}

				this.UpdateTransferState(MailClientTransferState.None);

				throw;
			} catch (SocketException x) {
				this.CloseConn();

				throw new Pop3Exception(x.Message, x, MailClientExceptionStatus.SocketError);
			} catch {
				this.UpdateTransferState(MailClientTransferState.None);

				throw;
			} // try..catch
		} // ProcessMultiline()

		void ZeroVars()
		{
			lock (this._sync)
			{
				this._control = null;

				this._objAsync = null;
				this._syncLocked = false;
				this._isAborting = false;
				this._timerStart = 0;
				this._connected = false;

				this._isAuthenticated = false;

				this._pop3Extensions = null;
				this._pop3AuthTypes = new MailClientAuthenticationMethod[0];
				this._pop3AuthTypesMirror = this._pop3AuthTypes;

				this._timestamp = null;
				
				this._errIgnoreInvalidEndings = false;
				this._invalidEndingsFix = false;

				this._sizeList = null;
				this._uidList = null;
				this._uidTable = null;

				this._mailMessageFound = -1;
				this._pop3MailboxInfo = null;

				this._mline = -1;
				this._bytesTotal = 0;

				// New vars (we do not have to clear interface members here).
				this._serverName = null;
				this._welcome = null;
				this._isSecured = false;
			} // lock
		} // ZeroVars()

		void AsyncBeginLck()
		{
			lock (this._sync) {
				// Check if an operation is already pending...
				if (this._objAsync != null)
				{
					if (this._objAsync.AsyncThread != Thread.CurrentThread)
					{
						this.TraceLog(System.Diagnostics.TraceEventType.Error, LogCategory.Info, "Previous operation has not finished yet.");
						throw new Pop3Exception("Previous operation has not finished yet.", MailClientExceptionStatus.NotFinished);
					}
				} // if
				else
				{
					if (this._syncLocked)
					{
						this.TraceLog(System.Diagnostics.TraceEventType.Error, LogCategory.Info, "Previous operation has not finished yet.");
						throw new Pop3Exception("Previous operation has not finished yet.", MailClientExceptionStatus.NotFinished);
					}

					if (this._state == MailClientState.Disposed)
					{
						throw new ObjectDisposedException(Pop3Client.Name, "Pop3Client object was disposed.");
					}

					this._syncLocked = true;
				} // if...else
			}
		} // AsyncBeginLck()

		static int _nextUniqueId;
		internal void TraceLog(System.Diagnostics.TraceEventType level, LogCategory category, string message)
		{
			XTrace.WriteLine(null, this, level, this._staticId, message, category.ToString());
		}

		internal void TraceLog(System.Diagnostics.TraceEventType level, LogCategory area, string format, params object[] args)
		{
			XTrace.WriteLine(null, this, level, area.ToString(), this._staticId, format, args);
		}

		internal void TraceLog(System.Diagnostics.TraceEventType level, LogCategory area, string message, byte[] buffer, int offset, int count)
		{
			XTrace.WriteLine(null, this, level, this._staticId, message, area.ToString(), buffer, offset, count);
		}

		void ActualLogin(string userName, string password, MailClientAuthenticationMethod method, GssApiAuthenticationInfo info) {
			switch (method) {
			case MailClientAuthenticationMethod.SaslPlain:
			{
				this.RunCommand("AUTH PLAIN", false, false);
				string message = "\0" + userName + "\0" + password;
				byte[] buffer = this._dataEncoding.GetBytes(message);
				message = Convert.ToBase64String(buffer, 0, buffer.Length);

				this.RunCommand(message, "".PadRight(message.Length, '*'), false);
				break;
			}
			case MailClientAuthenticationMethod.SaslDigestMd5:
			{
				try {
					// Process a few commands.
					Md5DigestCrypt md5crypt = new Md5DigestCrypt(RunCommand("AUTH DIGEST-MD5", false, false), "pop3");

					string sendDigest = md5crypt.EncDigestMd5(userName, password);
					
					// Verify the server's response.
					string res = this.RunCommand(sendDigest, false);
					if (!md5crypt.CheckResponse(res)) {
						throw new Pop3Exception("Bad DIGEST-MD5 response was received from the server.", MailClientExceptionStatus.OperationFailed);
					}

					// Finish the conversation.
					this.RunCommand("", false);
				} catch (CryptographicException ex) {
					throw new Pop3Exception(ex.Message, ex, MailClientExceptionStatus.OperationFailed);
				}
				break;
			}
			case MailClientAuthenticationMethod.SaslCramMd5:
			{
				byte[] timestamp = Convert.FromBase64String(this.RunCommand("AUTH CRAM-MD5", false, false));

				// Calculate HMAC hash.
				Md5CramCrypt md5crypt = new Md5CramCrypt(this._dataEncoding.GetBytes(password));
				byte[] buffer = this._dataEncoding.GetBytes(userName + " " + BitConverter.ToString(md5crypt.GetHash(timestamp)).Replace("-", "").ToLower(CultureInfo.InvariantCulture));

				// Encode the buffer in base64.
				string message = Convert.ToBase64String(buffer, 0, buffer.Length);

				this.RunCommand(message, false);
				break;
			}
			case MailClientAuthenticationMethod.SaslLogin:
			{
				// Encode the username in base64.
				this.RunCommand("AUTH LOGIN", false, false);
				byte[] buffer = this._dataEncoding.GetBytes(userName);
				userName = Convert.ToBase64String(buffer, 0, buffer.Length);

				this.RunCommand(userName, "".PadRight(userName.Length, '*'), false);
					
				buffer = this._dataEncoding.GetBytes(password);
				password = Convert.ToBase64String(buffer, 0, buffer.Length);
					
				this.RunCommand(password, "".PadRight(password.Length, '*'), false);
				break;
			}
			case MailClientAuthenticationMethod.RegularClearText:
				// Login using clear text.
				this.RunCommand("USER " + userName, false);
				this.RunCommand("PASS " + password, "PASS " + "".PadRight(password.Length, '*'), false);
				break;
			case MailClientAuthenticationMethod.Apop:
			{
				// Get the digest if the server sent a timestamp.
				string secret = this._timestamp != null ? ToApopDigest(this._dataEncoding.GetBytes(password), this._dataEncoding.GetBytes(this._timestamp)) : "-";
				
				this.RunCommand("APOP " + userName + " " + secret, false, false);
				break;
			}
			case MailClientAuthenticationMethod.SaslKerberosGssApi:
			case MailClientAuthenticationMethod.SaslNtlm:
			{
				SspiAuthentication auth = null;
				try {
					if (method == MailClientAuthenticationMethod.SaslNtlm) {
						auth = new SspiAuthentication(SspiSecurityPackage.NTLM, SspiDataRepresentation.Native, this._serverName, 0, userName, password, null);
						this.RunCommand("AUTH NTLM", false);
					} else {
						if (info == null)
							info = GssApiAuthenticationInfo.Create(SspiAuthenticationMethod.Pop3GssApi, null, userName, password, null);
						SspiSecurityPackage sspiPackage;
						switch (info.Mechanism) {
						case "NTLM":
							sspiPackage = SspiSecurityPackage.NTLM;
							break;
						case "Kerberos":
							sspiPackage = SspiSecurityPackage.Kerberos;
							break;
						default:
							sspiPackage = SspiSecurityPackage.Negotiate;
							break;
						}
						string targetName = info.TargetName;
						userName = info.UserName;
						password = info.Password;
						string domain = info.Domain;
						if (targetName == null && sspiPackage != SspiSecurityPackage.NTLM) {
							targetName = "pop3/" + _serverName;
						}
						auth = new SspiAuthentication(sspiPackage, SspiDataRepresentation.ByteOrdered, targetName, SspiSecurityContextRequirements.Integrity | SspiSecurityContextRequirements.Connection, userName, password, domain);
						this.RunCommand("AUTH GSSAPI", false);
					}

					byte[] token = null;
					bool completed;
					do {
						byte[] sendToken = auth.GetNextMessage(token, out completed);
						if (sendToken != null) {
							this.IntSendCommandToServer(Convert.ToBase64String(sendToken, 0, sendToken.Length), null);
						} else {
							this.IntSendCommandToServer("", null);
						}
						string code;
						string response = this.ProcessResponseLine(false, false, out code);
						if (completed && code == "+OK")
							break;
						token = Convert.FromBase64String(response);
					} while (true);
				} finally {
					if (auth != null)
						auth.Dispose();
				}
				break;
			}
			default:
				// This should never happen.
				throw new Pop3Exception("Unknown authentication method.", MailClientExceptionStatus.OperationFailed);
			} // switch

			this._isAuthenticated = true;
		}


		private void HandleException(Exception x) {
			TraceLog(TraceEventType.Error, LogCategory.Info, x.ToString());
			// Report when the object was disposed while the operation was running.
			if (this._state == MailClientState.Disposed && !(x is ObjectDisposedException))
				throw new Pop3Exception("Pop3Client object was disposed while an operation was in progress.", x, MailClientExceptionStatus.OperationFailed);
		}

		// Read a single response line from the server.  If multiline, mark that
		// Pop3Client object is in a reading multiline state.  Continuation responses
		// ("+ ") are used for SASL only.
		string ProcessResponseLine(bool multiline, bool dontThrow, out string code) {
			string s;

			s = this.ProcessResponseLineRaw();
			this.InvokeResponseReadEvent(s);

			if (s.Length < 2)
				throw new Pop3Exception("Invalid POP3 response.", MailClientExceptionStatus.InvalidResponse);
			if (s[0] == '+') {
				if (s.StartsWith("+OK")) {
					code = "+OK";
					s = s.Substring(3);
				} else {
					if (s[1] != ' ')
						throw new Pop3Exception("Invalid POP3 response.", MailClientExceptionStatus.InvalidResponse);
					code = "+";
					s = s.Substring(2);
				}

				if (!multiline) {
					this.ChangePop3TranState( MailClientState.Idle );
				} else {
					this.ChangePop3TranState(MailClientState.Reading);
				}
				
				return s.Trim();
			}

			// Get error message.
			if (!s.StartsWith("-ERR"))
				throw new Pop3Exception("Invalid POP3 response.", MailClientExceptionStatus.InvalidResponse);
			s = s.Substring(4).Trim();
			if (s.Length == 0)
				s = "Unknown error.";

			this.ChangePop3TranState( MailClientState.Idle );

			if (!dontThrow)
				throw new Pop3Exception(s, MailClientExceptionStatus.ProtocolError);
			code = "-ERR";

			return null;
		}

		string ProcessResponseLineRaw() {
			string s;
			try {
				if (this._state == MailClientState.Disposed) {
					throw new ObjectDisposedException(Pop3Client.Name);
				} // if
				this.ZeroTimeoutCounting();
				int receivedBytes;
				s = this._control.ReceiveLine(out receivedBytes);
			} catch (Pop3Exception x) {
				if (x.Status == MailClientExceptionStatus.ConnectionClosed) {
					this.CloseConn();
				}

				throw;
			} catch (SocketException x) {
				this.CloseConn();

				throw new Pop3Exception(x.Message, x, MailClientExceptionStatus.SocketError);
			} // try..catch
			return s;
		}

		// Read one line of a multiline response and remove byte stuffing. At the end
		// of the response this method changes the Pop3Client object's state to idle
		// and returns null.
		string GetResponseLine(out int receivedBytes) {
			if (this._state == MailClientState.Disposed)
				throw new ObjectDisposedException(Pop3Client.Name);
			// Reset timeout.
			this.ZeroTimeoutCounting();

			string pop3Response;
			
			try {
				pop3Response = this._control.ReceiveLine(out receivedBytes);
			} catch (Pop3Exception x) {
				if (x.Status == MailClientExceptionStatus.ConnectionClosed) {
					this.CloseConn();
				}

				throw;
			} catch (SocketException x) {
				this.CloseConn();

				throw new Pop3Exception(x.Message, x, MailClientExceptionStatus.SocketError);
			} // try..catch

			if (pop3Response.Length == 0)
				throw new Pop3Exception("Invalid POP3 response.", MailClientExceptionStatus.InvalidResponse);

			if (pop3Response[0] == '.') {
				if (pop3Response.Length == 1) {
					this.ChangePop3TranState( MailClientState.Idle );
					return null;
				}
				return pop3Response.Substring(1);
			}

			return pop3Response;
		}

		
		/// <summary>
		/// Will send an notification to the client application indicating that a command
		/// was sent to the POP3 server.
		/// </summary>
		/// <param name="command">The command that has to be sent.</param>
		void InvokeCommandResponseEvent(string command) {
			TraceLog(TraceEventType.Information, LogCategory.Command, command);
			OnCommandResponse(new CommandResponseEventArgs(command, null));
		}

		/// <summary>
		/// Will send an notification to the client application indicating that a line has been received
		/// from the POP3 server.
		/// </summary>
		/// <param name="line">The received response line.</param>
		internal void InvokeResponseReadEvent(string line) {
			TraceLog(TraceEventType.Information, LogCategory.Response, line);
			OnCommandResponse(new CommandResponseEventArgs(null, line));
		}

		// Reset the time counted with EnsureTimeout() to cause an exception in
		// EnsureTimeout() at (perhaps much) later time.
		void ZeroTimeoutCounting()
		{
			if (!this._isAborting) {
				this._timerStart = System.Environment.TickCount;
			} // if
		} // ZeroTimeoutCounting()

		string _serverName;
		string _welcome;
		bool _isSecured;
		void RealSecure(TlsSslSecuritySettings parameters) {
			// Send the STLS command; an exception will be thrown if the server
			// does not support it.
			if (parameters == null) {
				parameters = new TlsSslSecuritySettings();
				parameters.CommonName = _serverName;
			}

			this.RunCommand("STLS", false, false);
			// Secure and prepare the object for further usage (such as calling the CAPA command again).
			if (string.IsNullOrEmpty(parameters.CommonName))
				parameters.CommonName = _serverName;
			this._control.SecureConnection(parameters);

			// Send the CAPA command again after successful completion of the TLS negotiation.
			this.SendCapabilitiesCommand();

			this._isSecured = true;
		} // RealSecure()

		void ChangePop3TranState(MailClientState newState) {
			// If the state is actually being changed, then fire an event.
			if (this._state != newState) {
			
				// Get the old state for passing with the state changed event.
				MailClientState old = this._state;
			
				switch (old) {
				case MailClientState.Disposed:
					// Don't allow changes back from the disposed state.
					throw new System.ObjectDisposedException(Pop3Client.Name);
				default:
					switch (newState) {
					case MailClientState.Connected:
					case MailClientState.Idle:
					case MailClientState.Reading:
					case MailClientState.Disconnected:
						// Always allow these state.
						break;
					case MailClientState.Connecting:
						// Don't allow connection when already in connecting state.
						throw new System.InvalidOperationException("Already connected to the server.");
					case MailClientState.Sending:
						// The object can only be in one of the following states before a
						// command is sent to the server.
						if (old != MailClientState.Idle) {
							throw new System.InvalidOperationException("Cannot send command to the server because the response for previous one was not received.");
						}
						break;
					} // switch
					break; // already connected
				case MailClientState.Disconnected:
					switch (newState) {
					case MailClientState.Connecting:
					case MailClientState.Disposed:
						break;
					default:
						throw new System.InvalidOperationException("Not connected to the server.");
					} // switch
					break;
				} // switch

				this._state = newState;
				
				// Notify the user that the state has been changed.
				OnStateChanged(new MailClientStateChangedEventArgs(old, newState));
				
			} // if
		} // ChangePop3TranState()

		void UpdateTransferState(MailClientTransferState newState) {
			if (this._transferState != newState) {
				lock(this._sync) {
					this._transferState = newState;
				} // lock
				this.OnProgress(new Pop3ProgressEventArgs(this._transferState, 0, 0));
			} // if
		} // UpdateTransferState()

		// Close the connection to the server...
		void CloseConn()
		{
			// Close the internal connection to the server.
			NetControl c = this._control;
			if (c != null) {
				c.Dispose();
			}
			
			this._connected = false;

			this.UpdateTransferState(MailClientTransferState.None);

			if (this._state != MailClientState.Disposed) {
				this.ChangePop3TranState(MailClientState.Disconnected);
				this.ZeroVars();
			}
		}


		void AsyncEndLck()
		{
			lock (this._sync) {
				if (this._objAsync == null) {
					if (this._syncLocked == false && this._state != MailClientState.Disconnected) {
						this.TraceLog(System.Diagnostics.TraceEventType.Error, LogCategory.Info, "Pop3Client object is not locked.");
						throw new System.InvalidOperationException("Pop3Client object is not locked.");
					}
					
					this._syncLocked = false;
					this._isAborting = false;
				}
			}
		} // AsyncEndLock()

		internal void AsyncCompletionWait(IAsyncResult result) {
			while(result.AsyncWaitHandle.WaitOne(50, true) == false) {
				EnsureTimeout();
			}
		} // AsyncCompletionWait()

		// Sends a command to the server without waiting for any response.
		void IntSendCommandToServer(string command, string reportCommand) {
			try {
				this.ChangePop3TranState(MailClientState.Sending);

				// Reset the timeout counter since we are actually doing something.
				this.ZeroTimeoutCounting();

				byte[] toSend = this._dataEncoding.GetBytes(command + "\r\n");
				this._control.SendSingleLine(toSend);

				if (reportCommand != null) {
					this.InvokeCommandResponseEvent(reportCommand);
				} else {
					this.InvokeCommandResponseEvent(command);
				}

				this.ChangePop3TranState(MailClientState.Reading);
			} catch (Pop3Exception e) {
				if (e.Status == MailClientExceptionStatus.ConnectionClosed) {
					this.CloseConn();
				}
				throw;
			} catch (SocketException e) {
				this.CloseConn();
				throw new Pop3Exception(e.Message, e, MailClientExceptionStatus.SocketError);
			} // try..catch
		} // IntSendCommandToServer()

		[global::UltimateEntityAttribute]
		internal static string ValidateMethods() { return MethodsValidator.Validate(typeof(Pop3ClientMethodList)); }

		#endregion

		/**********************************************************************
		 * Async methods
		 **********************************************************************/
		
		#region Async work functions

		IAsyncResult BeginAsync(AsyncCallback callback, object state, MethodInfo method, params object[] parameters) {
			if (parameters == null) {
				parameters = new object[] { null };
			}

			lock (this._sync) {
				if (this._syncLocked) {
					throw new Pop3Exception("Another operation is pending.", MailClientExceptionStatus.NotFinished);
				}
				
				if (this._objAsync != null) {
					throw new Pop3Exception("Another operation is pending.", MailClientExceptionStatus.NotFinished);
				}

				if (this._state == MailClientState.Disposed) {
					throw new ObjectDisposedException(Pop3Client.Name, "Pop3Client object was disposed.");
				}
				
				AsyncResultEx ar = new AsyncResultEx(this, method, callback, state, parameters);
				ar.Start();
				
				this._objAsync = ar;
				this._syncLocked = true;

				return this._objAsync;
			} // lock
		} // BeginAsync()

		object EndAsync(IAsyncResult asyncResult, MethodInfo method) {
			AsyncResultEx ar = asyncResult as AsyncResultEx;
			MethodInfo m = method;
			if (ar == null || m == null || (this._objAsync != null && ar != this._objAsync)) {
				throw new System.ArgumentException(string.Format(CultureInfo.InvariantCulture, "The IAsyncResult object supplied to End{0} was not returned from the corresponding Begin{0} method on this class.", method.Name), "asyncResult");
			}

			object res = ar.Finish(this, m);
			
			lock (this._sync) {
				this._objAsync = null;
				this._syncLocked = false;
				this._isAborting = false;
			}

			Exception exceptRet = res as Exception;
			if (exceptRet != null) {
				Pop3Exception exCast = exceptRet as Pop3Exception;
				if (exCast != null) {
					throw new Pop3Exception(exCast);
				}

				throw new Pop3Exception("Asynchronous call exception.", exceptRet, MailClientExceptionStatus.AsyncCallError);
			}

			return res;
		} // EndAsync()

		#endregion

		#region Connect async workers

		protected virtual void OnConnectCompleted(IAsyncResult asyncResult) {
			if (ConnectCompleted != null) {
				if (this._synchronizingObject != null) {
					this._synchronizingObject.BeginInvoke(ConnectCompleted, new object[] { this, new AsyncMethodCompletedEventArgs(asyncResult) });
				} else {
					ConnectCompleted(this, new AsyncMethodCompletedEventArgs(asyncResult));
				} // if
			} // if
		}

		/// <overloads>Starts an asynchronous operation to connect to a server.</overloads>
		/// <summary>
		/// Starts an asynchronous operation to connect to the server.
		/// </summary>
		/// <param name="serverName">Name of server.</param>
		/// <param name="callback">An optional asynchronous callback</param>
		/// <param name="state">User state.</param>
		/// <returns>An IAsyncResult that references the asynchronous operation.</returns>
		public IAsyncResult BeginConnect(string serverName, AsyncCallback callback, object state) {
			return BeginConnect(serverName, DefaultPort, callback, state);
		}
		
		/// <summary>
		/// Starts an asynchronous operation to connect to the server.
		/// </summary>
		/// <param name="serverName">Name of server.</param>
		/// <param name="state">User state.</param>
		/// <returns>An IAsyncResult that references the asynchronous operation.</returns>
		public IAsyncResult BeginConnect(string serverName, object state) {
			return BeginConnect(serverName, DefaultPort, new AsyncCallback(OnConnectCompleted), state);
		}
		
		/// <summary>
		/// Starts an asynchronous operation to connect to the server.
		/// </summary>
		/// <param name="serverName">Name of server.</param>
		/// <returns>An IAsyncResult that references the asynchronous operation.</returns>
		public IAsyncResult BeginConnect(string serverName) {
			return BeginConnect(serverName, DefaultPort, new AsyncCallback(OnConnectCompleted), null);
		}
		
		/// <summary>
		/// Starts an asynchronous operation to connect to the server.
		/// </summary>
		/// <param name="serverName">Name of server.</param>
		/// <param name="serverPort">Port on the server.</param>
		/// <param name="callback">An optional AsyncCallback delegate.</param>
		/// <param name="state">User state.</param>
		/// <returns>An IAsyncResult that references the asynchronous operation.</returns>
		public IAsyncResult BeginConnect(string serverName, int serverPort, AsyncCallback callback, object state) {
			if (serverName == null)
				throw new ArgumentNullException("serverName");
			if (serverName.Trim().Length == 0)
				throw new ArgumentException("Hostname cannot be empty.", "serverName");
			if (serverPort < 1 || serverPort > 65535 ) {
				throw new ArgumentOutOfRangeException("serverPort", serverPort, "Port is out of range of valid values.");
			}

			return this.BeginAsync(
				callback, 
				state,
				Pop3ClientMethodList.ConnectBasic,
				serverName, serverPort);
		}
		
		/// <summary>
		/// Starts an asynchronous operation to connect to the server.
		/// </summary>
		/// <param name="serverName">Name of server.</param>
		/// <param name="serverPort">Port on the server.</param>
		/// <param name="state">User state.</param>
		/// <returns>An IAsyncResult that references the asynchronous operation.</returns>
		public IAsyncResult BeginConnect(string serverName, int serverPort, object state) {
			return BeginConnect(serverName, serverPort, new AsyncCallback(OnConnectCompleted), state);
		}
		
		/// <summary>
		/// Starts an asynchronous operation to connect to the server.
		/// </summary>
		/// <param name="serverName">Name of server.</param>
		/// <param name="serverPort">Port on the server.</param>
		/// <returns>An IAsyncResult that references the asynchronous operation.</returns>
		public IAsyncResult BeginConnect(string serverName, int serverPort) {
			return BeginConnect(serverName, serverPort, new AsyncCallback(OnConnectCompleted), null);
		}

		/// <summary>
		/// Starts an asynchronous operation to connect to the server.
		/// </summary>
		/// <param name="serverName">Name of server.</param>
		/// <param name="serverPort">Port on the server.</param>
		/// <param name="security">Specifies the SSL security parameters.</param>
		/// <param name="callback">An optional AsyncCallback delegate.</param>
		/// <param name="state">User state.</param>
		/// <returns>An IAsyncResult that references the asynchronous operation.</returns>
		public IAsyncResult BeginConnect(string serverName, int serverPort, SecurityMode security, AsyncCallback callback, object state) {
			if (serverName == null)
				throw new ArgumentNullException("serverName");
			if (serverName.Trim().Length == 0)
				throw new ArgumentException("Hostname cannot be empty.", "serverName");
			if (serverPort < 1 || serverPort > 65535 ) {
				throw new ArgumentOutOfRangeException("serverPort", serverPort, "Port is out of range of valid values.");
			}

			return this.BeginAsync(
				callback, 
				state,
				Pop3ClientMethodList.ConnectSecure,
				serverName, serverPort, security);
		}
		
		/// <summary>
		/// Starts an asynchronous operation to connect to the server.
		/// </summary>
		/// <param name="serverName">Name of server.</param>
		/// <param name="serverPort">Port on the server.</param>
		/// <param name="security">Specifies the SSL security parameters.</param>
		/// <param name="state">User state.</param>
		/// <returns>An IAsyncResult that references the asynchronous operation.</returns>
		public IAsyncResult BeginConnect(string serverName, int serverPort, SecurityMode security, object state) {
			return BeginConnect(serverName, serverPort, security, new AsyncCallback(OnConnectCompleted), state);
		}
		
		/// <summary>
		/// Starts an asynchronous operation to connect to the server.
		/// </summary>
		/// <param name="serverName">Name of server.</param>
		/// <param name="serverPort">Port on the server.</param>
		/// <param name="security">Specifies the SSL security parameters.</param>
		/// <returns>An IAsyncResult that references the asynchronous operation.</returns>
		public IAsyncResult BeginConnect(string serverName, int serverPort, SecurityMode security) {
			return BeginConnect(serverName, serverPort, security, new AsyncCallback(OnConnectCompleted), null);
		}

		#endregion

		#region Delete async workers

		protected virtual void OnDeleteCompleted(IAsyncResult asyncResult) {
			if (DeleteCompleted != null) {
				if (this._synchronizingObject != null) {
					this._synchronizingObject.BeginInvoke(DeleteCompleted, new object[] { this, new AsyncMethodCompletedEventArgs(asyncResult) });
				} else {
					DeleteCompleted(this, new AsyncMethodCompletedEventArgs(asyncResult));
				} // if
			} // if
		}

		/// <overloads>Starts an asynchronous operation to mark a message as deleted.</overloads>
		/// <summary>
		/// Starts an asynchronous operation to mark a message as deleted.
		/// </summary>
		/// <param name="sequenceNumber">Sequence number of the message to be marked as deleted.</param>
		/// <param name="callback">An optional asynchronous callback</param>
		/// <param name="state">User state.</param>
		/// <returns>An IAsyncResult that references the asynchronous operation.</returns>
		public IAsyncResult BeginDelete(int sequenceNumber, AsyncCallback callback, object state) {
			if (sequenceNumber <= 0)
				throw new ArgumentOutOfRangeException("sequenceNumber", sequenceNumber, "Specified sequence number is out of range. Must be greater than 0 and less than Int32.MaxValue.");

			return BeginAsync(callback, state, Pop3ClientMethodList.Delete, sequenceNumber);
		}
		
		/// <summary>
		/// Starts an asynchronous operation to mark a message as deleted.
		/// </summary>
		/// <param name="sequenceNumber">Sequence number of the message to be marked as deleted.</param>
		/// <param name="state">User state.</param>
		/// <returns>An IAsyncResult that references the asynchronous operation.</returns>
		public IAsyncResult BeginDelete(int sequenceNumber, object state) {
			return BeginDelete(sequenceNumber, new AsyncCallback(OnDeleteCompleted), state);
		}
		
		/// <summary>
		/// Starts an asynchronous operation to mark a message as deleted.
		/// </summary>
		/// <param name="sequenceNumber">Sequence number of the message to be marked as deleted.</param>
		/// <returns>An IAsyncResult that references the asynchronous operation.</returns>
		public IAsyncResult BeginDelete(int sequenceNumber) {
			return BeginDelete(sequenceNumber, new AsyncCallback(OnDeleteCompleted), null);
		}

		#endregion

		#region Disconnect async workers

		protected virtual void OnDisconnectCompleted(IAsyncResult asyncResult) {
			if (DisconnectCompleted != null) {
				if (this._synchronizingObject != null) {
					this._synchronizingObject.BeginInvoke(DisconnectCompleted, new object[] { this, new AsyncMethodCompletedEventArgs(asyncResult) });
				} else {
					DisconnectCompleted(this, new AsyncMethodCompletedEventArgs(asyncResult));
				} // if
			} // if
		}

		/// <overloads>Starts an asynchronous operation to disconnect from the server.</overloads>
		/// <summary>
		/// Starts an asynchronous operation to disconnect from the server.
		/// </summary>
		/// <param name="callback">An optional asynchronous callback</param>
		/// <param name="state">User state.</param>
		/// <returns>An IAsyncResult that references the asynchronous operation.</returns>
		public IAsyncResult BeginDisconnect(AsyncCallback callback, object state) {
			return BeginDisconnect(false, callback, state);
		}
		
		/// <summary>
		/// Starts an asynchronous operation to disconnect from the server.
		/// </summary>
		/// <param name="state">User state.</param>
		/// <returns>An IAsyncResult that references the asynchronous operation.</returns>
		public IAsyncResult BeginDisconnect(object state) {
			return BeginDisconnect(false, new AsyncCallback(OnDisconnectCompleted), state);
		}
		
		/// <summary>
		/// Starts an asynchronous operation to disconnect from the server.
		/// </summary>
		/// <returns>An IAsyncResult that references the asynchronous operation.</returns>
		public IAsyncResult BeginDisconnect() {
			return BeginDisconnect(false, new AsyncCallback(OnDisconnectCompleted), null);
		}
		
		/// <summary>
		/// Starts an asynchronous operation to disconnect from the server.
		/// </summary>
		/// <param name="rollbackChanges">Wether to revert any changes made in this session.</param>
		/// <param name="callback">An optional asynchronous callback</param>
		/// <param name="state">User state.</param>
		/// <returns>An IAsyncResult that references the asynchronous operation.</returns>
		public IAsyncResult BeginDisconnect(bool rollbackChanges, AsyncCallback callback, object state) {
			return BeginAsync(callback, state, Pop3ClientMethodList.Disconnect, rollbackChanges);
		}
		
		/// <summary>
		/// Starts an asynchronous operation to disconnect from the server.
		/// </summary>
		/// <param name="rollbackChanges">Wether to revert any changes made in this session.</param>
		/// <param name="state">User state.</param>
		/// <returns>An IAsyncResult that references the asynchronous operation.</returns>
		public IAsyncResult BeginDisconnect(bool rollbackChanges, object state) {
			return BeginDisconnect(rollbackChanges, new AsyncCallback(OnDisconnectCompleted), state);
		}
		
		/// <summary>
		/// Starts an asynchronous operation to disconnect from the server.
		/// </summary>
		/// <param name="rollbackChanges">Wether to revert any changes made in this session.</param>
		/// <returns>An IAsyncResult that references the asynchronous operation.</returns>
		public IAsyncResult BeginDisconnect(bool rollbackChanges) {
			return BeginDisconnect(rollbackChanges, new AsyncCallback(OnDisconnectCompleted), null);
		}
		
		#endregion

		#region Retrieve mailbox info async workers

		protected virtual void OnGetMailboxInfoCompleted(IAsyncResult asyncResult) {
			if (GetMailboxInfoCompleted != null) {
				if (this._synchronizingObject != null) {
					this._synchronizingObject.BeginInvoke(GetMailboxInfoCompleted, new object[] { this, new AsyncMethodCompletedEventArgs(asyncResult) });
				} else {
					GetMailboxInfoCompleted(this, new AsyncMethodCompletedEventArgs(asyncResult));
				} // if
			} // if
		} // OnGetMailboxInfoCompleted()

		/// <overloads>Starts an asynchronous operation to get information about the selected mailbox.</overloads>
		/// <summary>
		/// Starts an asynchronous operation to get information about the selected mailbox.
		/// </summary>
		/// <param name="callback">An optional asynchronous callback</param>
		/// <param name="state">User state.</param>
		/// <returns>An IAsyncResult that references the asynchronous operation.</returns>
		public IAsyncResult BeginGetMailboxInfo(AsyncCallback callback, object state) {
			return this.BeginAsync(callback, state, Pop3ClientMethodList.GetMailboxInfo);
		}
		
		/// <summary>
		/// Starts an asynchronous operation to get information about the selected mailbox.
		/// </summary>
		/// <param name="state">User state.</param>
		/// <returns>An IAsyncResult that references the asynchronous operation.</returns>
		public IAsyncResult BeginGetMailboxInfo(object state) {
			return this.BeginGetMailboxInfo(new AsyncCallback(OnGetMailboxInfoCompleted), state);
		}
		
		/// <summary>
		/// Starts an asynchronous operation to get information about the selected mailbox.
		/// </summary>
		/// <returns>An IAsyncResult that references the asynchronous operation.</returns>
		public IAsyncResult BeginGetMailboxInfo() {
			return this.BeginGetMailboxInfo(new AsyncCallback(OnGetMailboxInfoCompleted), null);
		}
		
		#endregion

		#region Retrieve message async workers

		protected virtual void OnDownloadMailMessageCompleted(IAsyncResult asyncResult) {
			if (this.DownloadMailMessageCompleted != null) {
				if (this._synchronizingObject != null) {
					this._synchronizingObject.BeginInvoke(this.DownloadMailMessageCompleted, new object[] { this, new AsyncMethodCompletedEventArgs(asyncResult) });
				} else {
					DownloadMailMessageCompleted(this, new AsyncMethodCompletedEventArgs(asyncResult));
				} // if
			} // if
		} // OnDownloadMailMessageCompleted()

		/// <overloads>Starts an asynchronous operation to retrieve a message from the server.</overloads>
		/// <summary>
		/// Starts an asynchronous operation to retrieve a message from the server.
		/// </summary>
		/// <param name="sequenceNumber">The sequence number of the message that is to be downloaded.</param>
		/// <param name="callback">An optional asynchronous callback</param>
		/// <param name="state">User state.</param>
		/// <returns>An IAsyncResult that references the asynchronous operation.</returns>
		public IAsyncResult BeginDownloadMailMessage(int sequenceNumber, AsyncCallback callback, object state) {
			if (sequenceNumber <= 0)
				throw new ArgumentOutOfRangeException("sequenceNumber", sequenceNumber, "Specified sequence number is out of range. Must be greater than 0 and less than Int32.MaxValue.");

			return this.BeginAsync(callback, state, Pop3ClientMethodList.DownloadMailMessage, sequenceNumber);
		}
		
		/// <summary>
		/// Starts an asynchronous operation to retrieve a message from the server.
		/// </summary>
		/// <param name="sequenceNumber">The sequence number of the message that is to be downloaded.</param>
		/// <param name="state">User state.</param>
		/// <returns>An IAsyncResult that references the asynchronous operation.</returns>
		public IAsyncResult BeginDownloadMailMessage(int sequenceNumber, object state) {
			return BeginDownloadMailMessage(sequenceNumber, new AsyncCallback(OnDownloadMailMessageCompleted), state);
		}
		
		/// <summary>
		/// Starts an asynchronous operation to retrieve a message from the server.
		/// </summary>
		/// <param name="sequenceNumber">The sequence number of the message that is to be downloaded.</param>
		/// <returns>An IAsyncResult that references the asynchronous operation.</returns>
		public IAsyncResult BeginDownloadMailMessage(int sequenceNumber) {
			return BeginDownloadMailMessage(sequenceNumber, new AsyncCallback(OnDownloadMailMessageCompleted), null);
		}

		protected virtual void OnDownloadMessageCompleted(IAsyncResult asyncResult) {
			if (this.DownloadMessageCompleted != null) {
				if (this._synchronizingObject != null) {
					this._synchronizingObject.BeginInvoke(this.DownloadMessageCompleted, new object[] { this, new AsyncMethodCompletedEventArgs(asyncResult) });
				} else {
					DownloadMessageCompleted(this, new AsyncMethodCompletedEventArgs(asyncResult));
				} // if
			} // if
		} // OnDownloadMessageCompleted()

		/// <summary>
		/// Starts an asynchronous operation to retrieve a full message from the server (the from, to and subject lines, as well as the message body).
		/// </summary>
		/// <param name="sequenceNumber">The sequence number of the message that is to be downloaded.</param>
		/// <param name="output">The stream where the message is to be saved.</param>
		/// <param name="callback">An optional asynchronous callback</param>
		/// <param name="state">User state.</param>
		/// <returns>An IAsyncResult that references the asynchronous operation.</returns>
		public IAsyncResult BeginDownloadMessage(int sequenceNumber, Stream output, AsyncCallback callback, object state) {
			if (sequenceNumber <= 0)
				throw new ArgumentOutOfRangeException("sequenceNumber", sequenceNumber, "Specified sequence number is out of range. Must be greater than 0 and less than Int32.MaxValue.");
			if (output == null)
				throw new ArgumentNullException("output");
			if (!output.CanWrite)
				throw new IOException("Stream is not writable.");
			
			return this.BeginAsync(callback, state, Pop3ClientMethodList.GetMessageStream, sequenceNumber, output);
		}
		
		/// <summary>
		/// Starts an asynchronous operation to retrieve a full message from the server (the from, to and subject lines, as well as the message body).
		/// </summary>
		/// <param name="sequenceNumber">The sequence number of the message that is to be downloaded.</param>
		/// <param name="output">The stream where the message is to be saved.</param>
		/// <param name="state">User state.</param>
		/// <returns>An IAsyncResult that references the asynchronous operation.</returns>
		public IAsyncResult BeginDownloadMessage(int sequenceNumber, Stream output, object state) {
			return BeginDownloadMessage(sequenceNumber, output, new AsyncCallback(OnDownloadMessageCompleted), state);
		}
		
		/// <summary>
		/// Starts an asynchronous operation to retrieve a full message from the server (the from, to and subject lines, as well as the message body).
		/// </summary>
		/// <param name="sequenceNumber">The sequence number of the message that is to be downloaded.</param>
		/// <param name="output">The stream where the message is to be saved.</param>
		/// <returns>An IAsyncResult that references the asynchronous operation.</returns>
		public IAsyncResult BeginDownloadMessage(int sequenceNumber, Stream output) {
			return BeginDownloadMessage(sequenceNumber, output, new AsyncCallback(OnDownloadMessageCompleted), null);
		}
		
		/// <summary>
		/// Starts an asynchronous operation to retrieve a full message from the server (the from, to and subject lines, as well as the message body).
		/// </summary>
		/// <param name="sequenceNumber">The sequence number of the message that is to be downloaded.</param>
		/// <param name="fileName">The name (including full path) of the file where the body of the message is to be saved.</param>
		/// <param name="callback">An optional asynchronous callback</param>
		/// <param name="state">User state.</param>
		/// <returns>An IAsyncResult that references the asynchronous operation.</returns>
		public IAsyncResult BeginDownloadMessage(int sequenceNumber, string fileName, AsyncCallback callback, object state) {
			if (sequenceNumber <= 0)
				throw new ArgumentOutOfRangeException("sequenceNumber", sequenceNumber, "Specified sequence number is out of range. Must be greater than 0 and less than Int32.MaxValue.");
			if (fileName == null)
				throw new ArgumentNullException("fileName");
			if (fileName.Length == 0)
				throw new System.ArgumentException("Path cannot be empty.");
			
			return this.BeginAsync(callback, state, Pop3ClientMethodList.GetMessagePath, sequenceNumber, fileName);
		}
		
		/// <summary>
		/// Starts an asynchronous operation to retrieve a full message from the server (the from, to and subject lines, as well as the message body).
		/// </summary>
		/// <param name="sequenceNumber">The sequence number of the message that is to be downloaded.</param>
		/// <param name="fileName">The name (including full path) of the file where the body of the message is to be saved.</param>
		/// <param name="state">User state.</param>
		/// <returns>An IAsyncResult that references the asynchronous operation.</returns>
		public IAsyncResult BeginDownloadMessage(int sequenceNumber, string fileName, object state) {
			return BeginDownloadMessage(sequenceNumber, fileName, new AsyncCallback(OnDownloadMessageCompleted), state);
		}
		
		/// <summary>
		/// Starts an asynchronous operation to retrieve a full message from the server (the from, to and subject lines, as well as the message body).
		/// </summary>
		/// <param name="sequenceNumber">The sequence number of the message that is to be downloaded.</param>
		/// <param name="fileName">The name (including full path) of the file where the body of the message is to be saved.</param>
		/// <returns>An IAsyncResult that references the asynchronous operation.</returns>
		public IAsyncResult BeginDownloadMessage(int sequenceNumber, string fileName) {
			return BeginDownloadMessage(sequenceNumber, fileName, new AsyncCallback(OnDownloadMessageCompleted), null);
		}

		protected virtual void OnDownloadMessageHeadersCompleted(IAsyncResult asyncResult) {
			if (this.DownloadMessageHeadersCompleted != null) {
				if (this._synchronizingObject != null) {
					this._synchronizingObject.BeginInvoke(this.DownloadMessageHeadersCompleted, new object[] { this, new AsyncMethodCompletedEventArgs(asyncResult) });
				} else {
					DownloadMessageHeadersCompleted(this, new AsyncMethodCompletedEventArgs(asyncResult));
				} // if
			} // if
		} // OnDownloadMessageHeadersCompleted();

		/// <summary>
		/// Starts an asynchronous operation that retrieves the headers of a message from the server.
		/// </summary>
		/// <param name="sequenceNumber">The sequence number of the message that is to be downloaded.</param>
		/// <param name="output">The stream to save the headers to.</param>
		/// <param name="callback">An optional asynchronous callback.</param>
		/// <param name="state">User state.</param>
		/// <returns>An IAsyncResult that references the asynchronous operation.</returns>
		public IAsyncResult BeginDownloadMessageHeaders(int sequenceNumber, Stream output, AsyncCallback callback, object state) {
			if (sequenceNumber <= 0)
				throw new ArgumentOutOfRangeException("sequenceNumber", sequenceNumber, "Specified sequence number is out of range. Must be greater than 0 and less than Int32.MaxValue.");
			if (output == null)
				throw new ArgumentNullException("output");
			if (!output.CanWrite)
				throw new IOException("Stream is not writable.");
			
			return this.BeginAsync(callback, state, Pop3ClientMethodList.GetMessageHeaders, sequenceNumber, output);
		}
		
		/// <summary>
		/// Starts an asynchronous operation that retrieves the headers of a message from the server.
		/// </summary>
		/// <param name="sequenceNumber">The sequence number of the message that is to be downloaded.</param>
		/// <param name="output">The stream to save the headers to.</param>
		/// <param name="state">User state.</param>
		/// <returns>An IAsyncResult that references the asynchronous operation.</returns>
		public IAsyncResult BeginDownloadMessageHeaders(int sequenceNumber, Stream output, object state) {
			return BeginDownloadMessageHeaders(sequenceNumber, output, new AsyncCallback(OnDownloadMessageHeadersCompleted), state);
		}
		
		/// <summary>
		/// Starts an asynchronous operation that retrieves the headers of a message from the server.
		/// </summary>
		/// <param name="sequenceNumber">The sequence number of the message that is to be downloaded.</param>
		/// <param name="output">The stream to save the headers to.</param>
		/// <returns>An IAsyncResult that references the asynchronous operation.</returns>
		public IAsyncResult BeginDownloadMessageHeaders(int sequenceNumber, Stream output) {
			return BeginDownloadMessageHeaders(sequenceNumber, output, new AsyncCallback(OnDownloadMessageHeadersCompleted), null);
		}
		
		public IAsyncResult BeginDownloadMailMessage(int sequenceNumber, EnvelopeParts parts, AsyncCallback callback, object state) {
			if (parts == 0)
				throw new ArgumentException("No fields specified.", "parts");
				
			if (sequenceNumber <= 0)
				throw new ArgumentOutOfRangeException("sequenceNumber", sequenceNumber, "Specified sequence number is out of range. Must be greater than 0 and less than Int32.MaxValue.");
				
			return this.BeginAsync(callback, state, Pop3ClientMethodList.GetMessageInfo, sequenceNumber, parts);
		}
		
		public IAsyncResult BeginDownloadMailMessage(int sequenceNumber, EnvelopeParts parts, object state) {
			return BeginDownloadMailMessage(sequenceNumber, parts, new AsyncCallback(OnDownloadMessageCompleted), state);
		}
		
		public IAsyncResult BeginDownloadMailMessage(int sequenceNumber, EnvelopeParts parts) {
			return BeginDownloadMailMessage(sequenceNumber, parts, new AsyncCallback(OnDownloadMessageCompleted), null);
		}
		
		#endregion

		#region Obtain message list async workers

		protected virtual void OnListMessagesCompleted(IAsyncResult asyncResult) {
			if (this.ListMessagesCompleted != null) {
				if (this._synchronizingObject != null) {
					this._synchronizingObject.BeginInvoke(this.ListMessagesCompleted, new object[] { this, new AsyncMethodCompletedEventArgs(asyncResult) });
				} else {
					ListMessagesCompleted(this, new AsyncMethodCompletedEventArgs(asyncResult));
				} // if
			} // if
		} // OnListMessagesCompleted()

		/// <summary>
		/// Starts an asynchronous operation to get a list of messages.
		/// </summary>
		/// <param name="parts">Additional information (besides sequence numbers) to retrieve about the messages.</param>
		/// <param name="callback">An optional asynchronous callback</param>
		/// <param name="state">User state.</param>
		/// <returns>An IAsyncResult that references the asynchronous operation.</returns>
		public IAsyncResult BeginListMessages(EnvelopeParts parts, AsyncCallback callback, object state) {
			if (parts == 0)
				throw new System.ArgumentException("No fields specified.", "parts");

			return this.BeginAsync(callback, state, Pop3ClientMethodList.GetMessageList, parts);
		}
		
		/// <summary>
		/// Starts an asynchronous operation to get a list of messages.
		/// </summary>
		/// <param name="parts">Additional information (besides sequence numbers) to retrieve about the messages.</param>
		/// <param name="state">User state.</param>
		/// <returns>An IAsyncResult that references the asynchronous operation.</returns>
		public IAsyncResult BeginListMessages(EnvelopeParts parts, object state) {
			return BeginListMessages(parts, new AsyncCallback(OnListMessagesCompleted), state);
		}
		
		/// <summary>
		/// Starts an asynchronous operation to get a list of messages.
		/// </summary>
		/// <param name="parts">Additional information (besides sequence numbers) to retrieve about the messages.</param>
		/// <returns>An IAsyncResult that references the asynchronous operation.</returns>
		public IAsyncResult BeginListMessages(EnvelopeParts parts) {
			return BeginListMessages(parts, new AsyncCallback(OnListMessagesCompleted), null);
		}
		
		#endregion

		#region Authenticate async workers

		protected virtual void OnAuthenticateCompleted(IAsyncResult asyncResult) {
			if (AuthenticateCompleted != null) {
				if (this._synchronizingObject != null) {
					this._synchronizingObject.BeginInvoke(AuthenticateCompleted, new object[] { this, new AsyncMethodCompletedEventArgs(asyncResult) });
				} else {
					AuthenticateCompleted(this, new AsyncMethodCompletedEventArgs(asyncResult));
				} // if
			} // if
		}

		/// <summary>
		/// Starts an asynchronous operation to authenticate the user using the security information of the current user.
		/// </summary>
		/// <param name="method">The authentication method to be used to login.</param>
		/// <param name="callback">An optional asynchronous callback</param>
		/// <param name="state">User state.</param>
		/// <returns>An IAsyncResult that references the asynchronous operation.</returns>
		public IAsyncResult BeginAuthenticate(MailClientAuthenticationMethod method, AsyncCallback callback, object state) {
			switch (method) {
			case MailClientAuthenticationMethod.Auto:
			case MailClientAuthenticationMethod.SaslKerberosGssApi:
			case MailClientAuthenticationMethod.SaslNtlm:
				// When the method is auto, kerberos or NTLM, call the other Login method.
				return this.BeginAsync(callback, state, Pop3ClientMethodList.Login1, method);
			}
			throw new Pop3Exception(string.Format("You have to specify username and password for '{0}' authentication method.", method), MailClientExceptionStatus.OperationFailed);
		}
		
		/// <summary>
		/// Starts an asynchronous operation to authenticate the user using the security information of the current user.
		/// </summary>
		/// <param name="method">The authentication method to be used to login.</param>
		/// <param name="state">User state.</param>
		/// <returns>An IAsyncResult that references the asynchronous operation.</returns>
		public IAsyncResult BeginAuthenticate(MailClientAuthenticationMethod method, object state) {
			return BeginAuthenticate(method, new AsyncCallback(OnAuthenticateCompleted), state);
		}
		
		/// <summary>
		/// Starts an asynchronous operation to authenticate the user using the security information of the current user.
		/// </summary>
		/// <param name="method">The authentication method to be used to login.</param>
		/// <returns>An IAsyncResult that references the asynchronous operation.</returns>
		public IAsyncResult BeginAuthenticate(MailClientAuthenticationMethod method) {
			return BeginAuthenticate(method, new AsyncCallback(OnAuthenticateCompleted), null);
		}
		
		/// <summary>
		/// Starts an asynchronous operation to authenticate the user using GSSAPI.
		/// </summary>
		/// <param name="userName">Username to log the user into the Pop3Client server.</param>
		/// <param name="password">User's password, given in conjuction with username as an authentication method.</param>
		/// <param name="domain">Domain name.</param>
		/// <param name="callback">An optional asynchronous callback</param>
		/// <param name="state">User state.</param>
		/// <returns>An IAsyncResult that references the asynchronous operation.</returns>
		public IAsyncResult BeginAuthenticate(string userName, string password, string domain, AsyncCallback callback, object state) {
			return BeginAsync(callback, state, Pop3ClientMethodList.LoginGssApi, userName, password, domain);
		}
		
		/// <summary>
		/// Starts an asynchronous operation to authenticate the user using GSSAPI.
		/// </summary>
		/// <param name="userName">Username to log the user into the Pop3Client server.</param>
		/// <param name="password">User's password, given in conjuction with username as an authentication method.</param>
		/// <param name="domain">Domain name.</param>
		/// <param name="state">User state.</param>
		/// <returns>An IAsyncResult that references the asynchronous operation.</returns>
		public IAsyncResult BeginAuthenticate(string userName, string password, string domain, object state) {
			return BeginAuthenticate(userName, password, domain, new AsyncCallback(OnAuthenticateCompleted), state);
		}
		
		/// <summary>
		/// Starts an asynchronous operation to authenticate the user using GSSAPI.
		/// </summary>
		/// <param name="userName">Username to log the user into the Pop3Client server.</param>
		/// <param name="password">User's password, given in conjuction with username as an authentication method.</param>
		/// <param name="domain">Domain name.</param>
		/// <returns>An IAsyncResult that references the asynchronous operation.</returns>
		public IAsyncResult BeginAuthenticate(string userName, string password, string domain) {
			return BeginAuthenticate(userName, password, domain, new AsyncCallback(OnAuthenticateCompleted), null);
		}

		/// <summary>
		/// Starts an asynchronous operation to authenticate the user.
		/// </summary>
		/// <param name="userName">Username to log the user into the Pop3Client server.</param>
		/// <param name="password">User's password, given in conjuction with username as an authentication method.</param>
		/// <param name="method">The authentication method to be used to login.</param>
		/// <param name="callback">An optional asynchronous callback</param>
		/// <param name="state">User state.</param>
		/// <returns>An IAsyncResult that references the asynchronous operation.</returns>
		public IAsyncResult BeginAuthenticate(string userName, string password, MailClientAuthenticationMethod method, AsyncCallback callback, object state) {
			if (userName == null)
				throw new ArgumentNullException("userName");
			if (userName.Trim().Length == 0) {
				throw new System.ArgumentException("String cannot have zero length.", "userName");
			}
			if (password == null) {
				throw new System.ArgumentNullException("password");
			}
			if (password.Trim().Length == 0) {
				throw new System.ArgumentException("String cannot have zero length.", "password");
			}

			return this.BeginAsync(
				callback, 
				state,
				Pop3ClientMethodList.Login,
				userName, password, method);
		}
		
		/// <summary>
		/// Starts an asynchronous operation to authenticate the user.
		/// </summary>
		/// <param name="userName">Username to log the user into the Pop3Client server.</param>
		/// <param name="password">User's password, given in conjuction with username as an authentication method.</param>
		/// <param name="method">The authentication method to be used to login.</param>
		/// <param name="state">User state.</param>
		/// <returns>An IAsyncResult that references the asynchronous operation.</returns>
		public IAsyncResult BeginAuthenticate(string userName, string password, MailClientAuthenticationMethod method, object state) {
			return BeginAuthenticate(userName, password, method, new AsyncCallback(OnAuthenticateCompleted), state);
		}
		
		/// <summary>
		/// Starts an asynchronous operation to authenticate the user.
		/// </summary>
		/// <param name="userName">Username to log the user into the Pop3Client server.</param>
		/// <param name="password">User's password, given in conjuction with username as an authentication method.</param>
		/// <param name="method">The authentication method to be used to login.</param>
		/// <returns>An IAsyncResult that references the asynchronous operation.</returns>
		public IAsyncResult BeginAuthenticate(string userName, string password, MailClientAuthenticationMethod method) {
			return BeginAuthenticate(userName, password, method, new AsyncCallback(OnAuthenticateCompleted), null);
		}

		/// <summary>
		/// Starts an asynchronous operation to authenticate the user.
		/// </summary>
		/// <param name="userName">Username to log the user into the Pop3Client server.</param>
		/// <param name="password">User's password, given in conjuction with username as an authentication method.</param>
		/// <param name="callback">An optional asynchronous callback</param>
		/// <param name="state">User state.</param>
		/// <returns>An IAsyncResult that references the asynchronous operation.</returns>
		public IAsyncResult BeginAuthenticate(string userName, string password, AsyncCallback callback, object state) {
			return BeginAuthenticate(userName, password, MailClientAuthenticationMethod.Auto, callback, state);
		}
		
		/// <summary>
		/// Starts an asynchronous operation to authenticate the user.
		/// </summary>
		/// <param name="userName">Username to log the user into the Pop3Client server.</param>
		/// <param name="password">User's password, given in conjuction with username as an authentication method.</param>
		/// <param name="state">User state.</param>
		/// <returns>An IAsyncResult that references the asynchronous operation.</returns>
		public IAsyncResult BeginAuthenticate(string userName, string password, object state) {
			return BeginAuthenticate(userName, password, MailClientAuthenticationMethod.Auto, new AsyncCallback(OnAuthenticateCompleted), state);
		}
		
		/// <summary>
		/// Starts an asynchronous operation to authenticate the user.
		/// </summary>
		/// <param name="userName">Username to log the user into the Pop3Client server.</param>
		/// <param name="password">User's password, given in conjuction with username as an authentication method.</param>
		/// <returns>An IAsyncResult that references the asynchronous operation.</returns>
		public IAsyncResult BeginAuthenticate(string userName, string password) {
			return BeginAuthenticate(userName, password, MailClientAuthenticationMethod.Auto, new AsyncCallback(OnAuthenticateCompleted), null);
		}
		
		#endregion

		#region Read response async workers

		protected virtual void OnReadResponseCompleted(IAsyncResult asyncResult) {
			if (this.ReadResponseCompleted != null) {
				if (this._synchronizingObject != null) {
					this._synchronizingObject.BeginInvoke(this.ReadResponseCompleted, new object[] { this, new AsyncMethodCompletedEventArgs(asyncResult) });
				} else {
					ReadResponseCompleted(this, new AsyncMethodCompletedEventArgs(asyncResult));
				} // if
			} // if
		} // OnReadResponseCompleted()

		/// <overloads>Starts an asynchronous operation to read any response from the server.</overloads>
		/// <summary>
		/// Starts an asynchronous operation to read any response from the server.
		/// </summary>
		/// <remarks>
		/// You must have a synchronous lock on the Pop3Client object before you can call this method.
		/// </remarks>
		/// <param name="callback">An optional asynchronous callback</param>
		/// <param name="state">User state.</param>
		/// <returns>An IAsyncResult that references the asynchronous operation.</returns>
		public IAsyncResult BeginReadResponse(AsyncCallback callback, object state) {
			return BeginAsync(callback, state, Pop3ClientMethodList.ReadResponse);
		}
		
		/// <summary>
		/// Starts an asynchronous operation to read any response from the server.
		/// </summary>
		/// <remarks>
		/// You must have a synchronous lock on the Pop3Client object before you can call this method.
		/// </remarks>
		/// <param name="state">User state.</param>
		/// <returns>An IAsyncResult that references the asynchronous operation.</returns>
		public IAsyncResult BeginReadResponse(object state) {
			return BeginReadResponse(new AsyncCallback(OnReadResponseCompleted), state);
		}
		
		/// <summary>
		/// Starts an asynchronous operation to read any response from the server.
		/// </summary>
		/// <remarks>
		/// You must have a synchronous lock on the Pop3Client object before you can call this method.
		/// </remarks>
		/// <returns>An IAsyncResult that references the asynchronous operation.</returns>
		public IAsyncResult BeginReadResponse() {
			return BeginReadResponse(new AsyncCallback(OnReadResponseCompleted), null);
		}
		
		#endregion

		#region Send command async workers

		protected virtual void OnSendCommandCompleted(IAsyncResult asyncResult) {
			if (this.SendCommandCompleted != null) {
				if (this._synchronizingObject != null) {
					this._synchronizingObject.BeginInvoke(this.SendCommandCompleted, new object[] { this, new AsyncMethodCompletedEventArgs(asyncResult) });
				} else {
					SendCommandCompleted(this, new AsyncMethodCompletedEventArgs(asyncResult));
				} // if
			} // if
		} // OnSendCommandCompleted()

		/// <overloads>Starts an asynchronous operation to send a command to the server.</overloads>
		/// <summary>
		/// Starts an asynchronous operation to send a command to the server.
		/// </summary>
		/// <param name="command">Command string.</param>
		/// <param name="multiline">Specifies the mode of the returned repsonse (multiline/single line).</param>
		/// <param name="callback">An optional asynchronous callback</param>
		/// <param name="state">User state.</param>
		/// <returns></returns>
		public IAsyncResult BeginSendCommand(string command, bool multiline, AsyncCallback callback, object state) {
			if (command == null) {
				throw new System.ArgumentNullException("command");
			}
			if (command.Length == 0) {
				throw new System.ArgumentException("Command has zero length.", "command");
			}

			return BeginAsync(callback, state, Pop3ClientMethodList.SendCommand, command, multiline);
		}
		
		/// <summary>
		/// Starts an asynchronous operation to send a command to the server.
		/// </summary>
		/// <param name="command">Command string.</param>
		/// <param name="multiline">Specifies the mode of the returned repsonse (multiline/single line).</param>
		/// <param name="state">User state.</param>
		/// <returns></returns>
		public IAsyncResult BeginSendCommand(string command, bool multiline, object state) {
			return BeginSendCommand(command, multiline, new AsyncCallback(OnSendCommandCompleted), state);
		}
		
		/// <summary>
		/// Starts an asynchronous operation to send a command to the server.
		/// </summary>
		/// <param name="command">Command string.</param>
		/// <param name="multiline">Specifies the mode of the returned repsonse (multiline/single line).</param>
		/// <returns></returns>
		public IAsyncResult BeginSendCommand(string command, bool multiline) {
			return BeginSendCommand(command, multiline, new AsyncCallback(OnSendCommandCompleted), null);
		}
		
		#endregion

		#region Undelete async workers

		protected virtual void OnUndeleteCompleted(IAsyncResult asyncResult) {
			if (this.UndeleteCompleted != null) {
				if (this._synchronizingObject != null) {
					this._synchronizingObject.BeginInvoke(this.UndeleteCompleted, new object[] { this, new AsyncMethodCompletedEventArgs(asyncResult) });
				} else {
					UndeleteCompleted(this, new AsyncMethodCompletedEventArgs(asyncResult));
				} // if
			} // if
		} // OnUndeleteCompleted()

		/// <overloads>Starts an asynchronous operation to reset all messages to their original state - not marked for deletion.</overloads>
		/// <summary>
		/// Starts an asynchronous operation to reset all messages to their original state - not marked for deletion.
		/// </summary>
		/// <param name="callback">An optional asynchronous callback</param>
		/// <param name="state">User state.</param>
		/// <returns>An IAsyncResult that references the asynchronous operation.</returns>
		public IAsyncResult BeginUndelete(AsyncCallback callback, object state) {
			return BeginAsync(callback, state, Pop3ClientMethodList.Undelete);
		}
		
		/// <summary>
		/// Starts an asynchronous operation to reset all messages to their original state - not marked for deletion.
		/// </summary>
		/// <param name="state">User state.</param>
		/// <returns>An IAsyncResult that references the asynchronous operation.</returns>
		public IAsyncResult BeginUndelete(object state) {
			return BeginUndelete(new AsyncCallback(OnUndeleteCompleted), state);
		}
		
		/// <summary>
		/// Starts an asynchronous operation to reset all messages to their original state - not marked for deletion.
		/// </summary>
		/// <returns>An IAsyncResult that references the asynchronous operation.</returns>
		public IAsyncResult BeginUndelete() {
			return BeginUndelete(new AsyncCallback(OnUndeleteCompleted), null);
		}
		
		#endregion

		#region End async

		/// <summary>
		/// Ends an asynchronous call started with BeginConnect.
		/// </summary>
		/// <param name="asyncResult">An IAsyncResult, previously returned by a call to BeginConnect.</param>
		/// <returns>The response line of the connected server.</returns>
		/// <exception cref="ArgumentException"><paramref name="asyncResult"/> was not a valid IAsyncResult object or was not the same object that was returned by the corrosponding BeginConnect call.</exception>
		/// <exception cref="Pop3Exception">An exception occured while performing the asynchronous operation - examine the InnerException for the caught exception.</exception>
		public string EndConnect(IAsyncResult asyncResult) {
			return (string)EndAsync(asyncResult, Pop3ClientMethodList.ConnectBasic);
		}
		
		/// <summary>
		/// Ends an asynchronous call started with BeginDelete.
		/// </summary>
		/// <param name="asyncResult">An IAsyncResult, previously returned by a call to BeginDelete.</param>
		/// <exception cref="ArgumentException"><paramref name="asyncResult"/> was not a valid IAsyncResult object or was not the same object that was returned by the corrosponding BeginDelete call.</exception>
		/// <exception cref="Pop3Exception">An exception occured while performing the asynchronous operation - examine the InnerException for the caught exception.</exception>
		public void EndDelete(IAsyncResult asyncResult) {
			EndAsync(asyncResult, Pop3ClientMethodList.Delete);
		}
		
		/// <summary>
		/// Ends an asynchronous call started with BeginDisconnect.
		/// </summary>
		/// <param name="asyncResult">An IAsyncResult, previously returned by a call to BeginDisconnect.</param>
		/// <returns>The last response from the server.</returns>
		/// <exception cref="ArgumentException"><paramref name="asyncResult"/> was not a valid IAsyncResult object or was not the same object that was returned by the corrosponding BeginDisconnect call.</exception>
		/// <exception cref="Pop3Exception">An exception occured while performing the asynchronous operation - examine the InnerException for the caught exception.</exception>
		public string EndDisconnect(IAsyncResult asyncResult) {
			return (string)EndAsync(asyncResult, Pop3ClientMethodList.Disconnect);
		}
		
		/// <summary>
		/// Ends an asynchronous call started with BeginGetMailboxInfo.
		/// </summary>
		/// <param name="asyncResult">An IAsyncResult, previously returned by a call to BeginGetMailboxInfo.</param>
		/// <returns>A Pop3MailboxInfo class containing the information about the mailbox.</returns>
		/// <exception cref="ArgumentException"><paramref name="asyncResult"/> was not a valid IAsyncResult object or was not the same object that was returned by the corrosponding BeginGetMailboxInfo call.</exception>
		/// <exception cref="Pop3Exception">An exception occured while performing the asynchronous operation - examine the InnerException for the caught exception.</exception>
		public Pop3MailboxInfo EndGetMailboxInfo(IAsyncResult asyncResult) {
			return (Pop3MailboxInfo)EndAsync(asyncResult, Pop3ClientMethodList.GetMailboxInfo);
		}

		/// <summary>
		/// Ends an asynchronous call started with BeginDownloadMailMessage.
		/// </summary>
		/// <param name="asyncResult">An IAsyncResult, previously returned by a call to BeginDownloadMailMessage.</param>
		/// <returns>The downloaded mail message.</returns>
		/// <exception cref="ArgumentException"><paramref name="asyncResult"/> was not a valid IAsyncResult object or was not the same object that was returned by the corrosponding BeginDownloadMailMessage call.</exception>
		/// <exception cref="Pop3Exception">An exception occured while performing the asynchronous operation - examine the InnerException for the caught exception.</exception>
		public MailMessage EndDownloadMailMessage(IAsyncResult asyncResult) {
			return (MailMessage)EndAsync(asyncResult, Pop3ClientMethodList.DownloadMailMessage);
		}
		
		/// <summary>
		/// Ends an asynchronous call started with BeginDownloadMessage.
		/// </summary>
		/// <param name="asyncResult">An IAsyncResult, previously returned by a call to BeginDownloadMessage.</param>
		/// <returns>The number of bytes received from the server.</returns>
		/// <exception cref="ArgumentException"><paramref name="asyncResult"/> was not a valid IAsyncResult object or was not the same object that was returned by the corrosponding BeginDownloadMessage call.</exception>
		/// <exception cref="Pop3Exception">An exception occured while performing the asynchronous operation - examine the InnerException for the caught exception.</exception>
		public long EndDownloadMessage(IAsyncResult asyncResult) {
			return (long)EndAsync(asyncResult, Pop3ClientMethodList.GetMessageStream);
		}
		
		/// <summary>
		/// Ends an asynchronous call started with BeginDownloadMessageHeaders.
		/// </summary>
		/// <param name="asyncResult">An IAsyncResult, previously returned by a call to BeginDownloadMessageHeaders.</param>
		/// <returns>The number of bytes received from the server.</returns>
		/// <exception cref="ArgumentException"><paramref name="asyncResult"/> was not a valid IAsyncResult object or was not the same object that was returned by the corrosponding BeginDownloadMessageHeaders call.</exception>
		/// <exception cref="Pop3Exception">An exception occured while performing the asynchronous operation - examine the InnerException for the caught exception.</exception>
		public long EndDownloadMessageHeaders(IAsyncResult asyncResult) {
			return (long)EndAsync(asyncResult, Pop3ClientMethodList.GetMessageHeaders);
		}

		/// <summary>
		/// Ends an asynchronous call started with BeginListMessages.
		/// </summary>
		/// <param name="asyncResult">An IAsyncResult, previously returned by a call to BeginListMessages.</param>
		/// <returns>A list of the messages that were listed.</returns>
		/// <exception cref="ArgumentException"><paramref name="asyncResult"/> was not a valid IAsyncResult object or was not the same object that was returned by the corrosponding BeginListMessages call.</exception>
		/// <exception cref="Pop3Exception">An exception occured while performing the asynchronous operation - examine the InnerException for the caught exception.</exception>
		public Pop3MessageCollection EndListMessages(IAsyncResult asyncResult) {
			return (Pop3MessageCollection)EndAsync(asyncResult, Pop3ClientMethodList.GetMessageList);
		}

		/// <summary>
		/// Ends an asynchronous call started with BeginAuthenticate.
		/// </summary>
		/// <param name="asyncResult">An IAsyncResult, previously returned by a call to BeginAuthenticate.</param>
		/// <exception cref="ArgumentException"><paramref name="asyncResult"/> was not a valid IAsyncResult object or was not the same object that was returned by the corrosponding BeginAuthenticate call.</exception>
		/// <exception cref="Pop3Exception">An exception occured while performing the asynchronous operation - examine the InnerException for the caught exception.</exception>
		public void EndAuthenticate(IAsyncResult asyncResult) {
			EndAsync(asyncResult, Pop3ClientMethodList.Login);
		}

		/// <summary>
		/// Ends an asynchronous call started with the BeginReadResponse method.
		/// </summary>
		/// <param name="asyncResult">An IAsyncResult, previously returned by a call to BeginReadResponse.</param>
		/// <returns>Null if there's reached end of response, otherwise the specified response line is returned.</returns>
		/// <exception cref="ArgumentException"><paramref name="asyncResult"/> was not a valid IAsyncResult object or was not the same object that was returned by the corrosponding BeginReadResponse call.</exception>
		/// <exception cref="Pop3Exception">An exception occured while performing the asynchronous operation - examine the InnerException for the caught exception.</exception>
		public string EndReadResponse(IAsyncResult asyncResult) {
			return (string)EndAsync(asyncResult, Pop3ClientMethodList.ReadResponse);
		}

		/// <summary>
		/// Ends an asynchronous call started with the BeginSendCommand method.
		/// </summary>
		/// <param name="asyncResult">An IAsyncResult, previously returned by a call to BeginSendCommand method.</param>
		/// <exception cref="ArgumentException"><paramref name="asyncResult"/> was not a valid IAsyncResult object or was not the same object that was returned by the corrosponding BeginSendCommand call.</exception>
		/// <exception cref="Pop3Exception">An exception occured while performing the asynchronous operation - examine the InnerException for the caught exception.</exception>
		public void EndSendCommand(IAsyncResult asyncResult) {
			EndAsync(asyncResult, Pop3ClientMethodList.SendCommand);
		}

		/// <summary>
		/// Ends an asynchronous call started with BeginUndelete.
		/// </summary>
		/// <param name="asyncResult">An IAsyncResult, previously returned by a call to BeginUndelete.</param>
		/// <exception cref="ArgumentException"><paramref name="asyncResult"/> was not a valid IAsyncResult object or was not the same object that was returned by the corrosponding BeginUndelete call.</exception>
		/// <exception cref="Pop3Exception">An exception occured while performing the asynchronous operation - examine the InnerException for the caught exception.</exception>
		public void EndUndelete(IAsyncResult asyncResult) {
			EndAsync(asyncResult, Pop3ClientMethodList.Undelete);
		}

		#endregion

		#region Events

		protected virtual void OnCommandResponse(CommandResponseEventArgs e) {
			if (this.CommandResponse != null) {
				this.CommandResponse(this, e);
			} // if
		} // OnCommandResponse()

		protected virtual void OnStateChanged(MailClientStateChangedEventArgs e) {
			if (this.StateChanged != null) {
				this.StateChanged(this, e);
			} // if
		} // OnStateChanged()

		protected virtual void OnProgress(Pop3ProgressEventArgs e) {
			if (this.Progress != null) {
				this.Progress(this, e);
			} // if
		} // OnProgress()


		protected virtual void OnMessageListProgress(Pop3MessageListProgressEventArgs e) {
			if (this.MessageListProgress != null) {
				this.MessageListProgress(this, e);
			} // if
		} // OnMessageListProgress()
		
		protected virtual void OnCertificateReceived(object sender, CertificateReceivedEventArgs e) {
			if (this.CertificateReceived != null) {
				this.CertificateReceived(this, e);
			}
		}
		
		protected virtual void OnCertificateRequired(object sender, CertificateRequiredEventArgs e) {
			if (this.CertificateRequired != null) {
				this.CertificateRequired(this, e);
			}
		}

		#endregion

		#region Instance Properties

		/// <summary>
		/// Gets a value indicating whether the Pop3Client object is locked, i.e. an operation is being performed.
		/// </summary>
		[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public bool Locked {
			get { return this._syncLocked; }
		}

		string _timestamp;
		/// <summary>
		/// Gets the authentication methods that are supported. Be sure to check this property before
		/// attempting to use the authentication method. The result should not be cached, but retrieved
		/// after each call to Connect since it changes.
		/// </summary>
		[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public MailClientAuthenticationMethod[] SupportedAuthenticationMethods {
			get {
				MailClientAuthenticationMethod[] v;
				lock (this._sync) {
					EnsureConnected();
					v = _pop3AuthTypesMirror;
				}
				return v;
			}
		}

		/// <summary>
		/// Gets or sets encoding to be used when sending server commamnds (the default is UTF-8).
		/// </summary>
		[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public Encoding Encoding {
			get { return _dataEncoding; }
			set {
				if (value == null)
					throw new ArgumentNullException("value");
				AsyncBeginLck();
				_dataEncoding = value;
				AsyncEndLck();
			}
		}

		/// <summary>
		/// A unique identifier for this pop3 client, used for tracing.
		/// </summary>
		internal int Id
		{
			get { return this._staticId; }
		}

		
		/// <summary>
		/// Gets a value indicating wether a TLS connection has been established. If you call Connect with SecurityMode.Secured explicitly or Explicit, you should check the value of the property to see if the client has been secured successfully.
		/// </summary>
		[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public bool Secured { 
			get {
				bool v;
				lock (this._sync) {
					EnsureConnected();
					v = _isSecured;
				}
				return v;
			}
		}

		/// <summary>
		/// Returns the local endpoint of the connection.
		/// </summary>
		/// <returns>
		/// An EndPoint instance.
		/// </returns>
		[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public EndPoint LocalEndPoint
		{
			get {
				EndPoint v;
				lock (this._sync) {
					EnsureConnected();
					v = this._control.LocalEndPoint;
				}
				return v;
			}
		}

		/// <summary>
		/// Gets or sets the proxy settings that are used to communicate with the remote server.
		/// </summary>
		[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public WebProxyEx Proxy
		{
			get {
				WebProxyEx v;
				lock (this._sync) {
					if (this._netfactory == null)
						this._netfactory = new WebProxyEx();
					v = this._netfactory as WebProxyEx;
				}
				return v;
			}
			set {
				if (value == null)
					throw new System.ArgumentNullException("value");
				AsyncBeginLck();
				this._netfactory = value;
				AsyncEndLck();
			}
		}

		/// <summary>
		/// Returns the remote endpoint of the connection.
		/// </summary>
		/// <returns>
		/// An EndPoint instance.
		/// </returns>
		[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public EndPoint RemoteEndPoint
		{
			get {
				EndPoint v;
				lock (this._sync) {
					EnsureConnected();
					v = this._control.RemoteEndPoint;
				}
				return v;
			}
		}

		/// <summary>
		/// Gets an object indicating the current state of the pop3 client state.
		/// </summary>
		[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public MailClientState State { 
			get { return this._state; }
		}

		/// <summary>
		/// Gets or sets the amount of time in milliseconds the instance will wait on any synchronous operation
		/// before timing out.
		/// </summary>
		[DefaultValue(60000)]
		[Category("Behavior"), Description("Specifies the length of time before the operation times out.")]
		public int Timeout
		{
			get {
				return this._operationTimeout;
			}
			set {
				if (value < -1) {
					throw new System.ArgumentOutOfRangeException("value", value, "Timeout is out of range of valid values.");
				}
				if (value == 0) {
					value = -1;
				} else if (value > 0 && value < 1000) {
					value = 1000;
				}

				this.AsyncBeginLck();
				this._operationTimeout = value;
				this.AsyncEndLck();
			}
		}

		#region Computed properties.

		/// <summary>
		/// Gets a value indicating if the instance is still connected to the server.
		/// </summary>
		/// <returns>
		/// true if instance is connected, false if it is not.
		/// </returns>
		[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public bool IsConnected { 
			get {
				if (this._state == MailClientState.Disposed) {
					throw new ObjectDisposedException(Pop3Client.Name);
				}
				if (!this._connected) {
					return false;
				}
				
				return InternalCheckState() == null;
			}
		}

		bool _acceptInvalidMime;
		/// <summary>
		/// Gets or sets whether to accept mime messages that are not correctly encoded (such as without finishing boundary followed by attachments).
		/// </summary>
		[Category("Behavior"), Description("Indicates wherher to accept invalid/unparsable MIME messages."), DefaultValue(false)]
		public bool AcceptInvalidMime {
			get {
				return this._acceptInvalidMime;
			}
			set {
				this._acceptInvalidMime = value;
			}
		}

		#endregion
		#endregion
	} // Pop3Client
} // Pop3
