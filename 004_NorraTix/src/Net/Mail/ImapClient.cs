namespace NorraTix.Net.Mail {
	using System;
	using System.ComponentModel;

	/// <summary>
	/// Provides members for connecting to an IMAP4 server, searching, downloading,
	/// uploading e-mail messages. In addition to managing e-mail messages, it also
	/// allows you to manage IMAP mailbox easily.
	/// </summary>
	[Description("Provides members for connecting to an IMAP4 server, searching, downloading, uploading e-mail messages. In addition to managing e-mail messages, it also allows you to manage IMAP mailbox easily.")]
	public partial class ImapClient : Component {
		/// <summary>
		/// The default IMAP port.
		/// </summary>
		public const int DefaultPort = 143;

		#region Constructor and destructor

		/// <summary>
		/// Initializes a new instance of the <see cref="ImapClient"/> class.
		/// </summary>
		public ImapClient() {
			ConstructorInit();
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="ImapClient"/> class.
		/// </summary>
		/// <param name="container">The Container that represents the container for the Component.</param>
		public ImapClient(IContainer container) {
			// A null container is rejected before any license or platform check runs.
			if (container == null) {
				throw new ArgumentNullException("container");
			}
			
			ConstructorInit();
			// Init runs before the instance is added, so a failed check leaves the container
			// unchanged.
			container.Add(this);
		}

		// Validates the license and the platform, then initializes the instance state.
		private void ConstructorInit() {
			// License validation comes before any state is set up, so construction fails early
			// without a half-initialized object.
			NorraTix.Licensing.Mail.UltimateLicenseManager.ValidateLicense();

			// On Windows CE platforms we don't support UltimateMail.
			if (Environment.OSVersion.Platform == PlatformID.WinCE) {
				throw new NotSupportedException(MailMessages.WrongPlatform);
			}

			// ISO-8859-1 maps each byte to exactly one character, so decoding server text with it
			// never fails on any byte value.
			_selectedEncoding = System.Text.Encoding.GetEncoding("iso-8859-1");
			// Interlocked keeps the id unique when several clients are constructed at once; the
			// first client gets 1.
			_id = System.Threading.Interlocked.Increment(ref _idCount);
			ZeroVars();
		}

		#endregion

		/// <summary>
		/// Cancels a previously initiated asynchronous operation.
		/// </summary>
		/// <remarks>This method can be used to cancel asynchronous operations started with Begin####/End#### methods, or asynchronous methods that run on background threads.
		/// As a result of the cancel operation, the ImapClient object will try to stop the execution of
		/// the asynchronous operation, by aborting the operation and closing the connection to
		/// the server. Use the State property to check if the ImapClient is working.</remarks>
		public void Cancel() {
			// Cancel runs on a different thread from the operation, so the flag and the timer
			// change are made under _objSync, the lock CheckTimeout and the loops in Noop also
			// use.
			lock(_objSync) {
				// Cancel acts only while an operation holds the async lock, and only once; a
				// second call while aborting changes nothing.
				if (_asyncLocked && !_isAborting) {
					// If waiting for timeout, zero the count to let operation to finish within timeout.
					ZeroTimeoutCounting();
					// Abort the operation.
					_isAborting = true;
				}
			}
		}

		/// <overloads>
		/// <summary>
		/// This method prevents the connection from becoming idle. It can also be used to check for new messages (NEW).
		/// </summary>
		/// </overloads>
		/// <summary>
		/// This method prevents the connection from becoming idle. It can also be used to check for new messages (NEW).
		/// </summary>
		/// <remarks>
		/// <para>The method can also be used to keep the connection alive,
		/// in which case the server does not close the connection due to expired timeout limit (when idle).</para>
		/// <para>When the server supports IDLE, notifications are received while waiting; otherwise NOOP is
		/// sent at most every five seconds during the specified duration.</para>
		/// </remarks>
		/// <param name="duration">Time in milliseconds, 1 or more, during which this blocking method waits for new messages.</param>
		/// <returns><b>True</b> if there are new messages in the inbox.</returns>
		public bool Noop(int duration)
		{
			// Zero and negative durations are rejected; the parameterless overload passes 1, which
			// takes the single NOOP path.
			if (duration < 1) {
				throw new ArgumentOutOfRangeException("duration", duration, "Argument is out of range of valid values.");
			}

			AsyncBeginLck();
			try
			{
				CheckAuthenticated();

				// Durations under 10 ms are too short for a wait loop, so a single NOOP is sent
				// and only the queued notifications decide the result.
				if (duration < 10) {
					RunCommand("NOOP", null);
					// Notifications are only counted here, not raised, unlike the IDLE path.
					return _queueNoti.Count > 0;
				}

				bool has_new = false;

				// Environment.TickCount wraps after about 24.9 days of uptime; the comparisons
				// below read the deadline across that wrap as already passed, while the
				// subtraction in CheckTimeout still gives the right elapsed time.
				int ticks_finish = Environment.TickCount + duration;

				// IDLE is used only when both the server advertises it and the client has it
				// enabled; both bitmasks must have the flag set for the AND to be non-zero.
				if ((_serverSupportedExts & _clientEnabledExts & ImapExtensions.Idle) == 0)
				{
					do
					{
						RunCommand("NOOP", null);
						has_new |= _queueNoti.Count > 0;

                        // The abort flag is set under _objSync by Cancel from another thread, so
                        // it is read under the same lock.
                        lock (this._objSync)
                        {
                            if (this._isAborting)
                            {
                                break;
                            }
                        }

						// Sleep is capped at five seconds so NOOP is sent at least that often, and
						// clamped at zero so a deadline already passed does not give Thread.Sleep
						// a negative value. Example: 12000 ms left sleeps 5000; 3000 left sleeps
						// 3000; -20 left sleeps 0.
						System.Threading.Thread.Sleep(Math.Max(0, Math.Min(5000, ticks_finish - Environment.TickCount)));
					}
					while (Environment.TickCount < ticks_finish);

					// One last NOOP after the wait collects updates that arrived during the final
					// sleep; it is skipped after a cancel so the aborting operation sends nothing
					// more.
					if (_isAborting == false)
					{
						RunCommand("NOOP", null);
						has_new |= (_queueNoti.Count > 0);
					}
				}
				else
				{
					// A NOOP before IDLE collects updates already pending, so they are reported at
					// once instead of being held until the first push during IDLE.
					RunCommand("NOOP", null);
					if (_queueNoti.Count > 0)
					{
						InvokeNotificationReceivedEvent();
					}

					// The tag returned here is needed to match the tagged completion that ends
					// IDLE; sending IDLE without reading the continuation first would leave the
					// "+" line unread for the next command.
					string tag = IntSendCommandToServer(null, "IDLE");
					// IDLE is only in effect once the server answers with a continuation line, so
					// the read waits for that type before the waiting loop starts.
					ImapResponse response = ReadResponse("IDLE", ImapResponseType.Continuation, tag, true);
					HandleImapResponse("IDLE", response);
					has_new |= (_queueNoti.Count > 0);
					InvokeNotificationReceivedEvent(); // Give user a chance of soon as possible response.

					while (Environment.TickCount < ticks_finish)
					{
                        lock (this._objSync)
                        {
                            if (this._isAborting)
                            {
                                break;
                            }
                        }

						// Available mode returns null when nothing has arrived, so this read polls
						// rather than blocks; untagged EXISTS or EXPUNGE lines received while
						// idling are queued as notifications.
						response = ReadResponse("IDLE", ImapResponseType.Available, tag, true);
						if (response != null)
						{
							HandleImapResponse("IDLE", response);
							has_new |= (_queueNoti.Count > 0);
							InvokeNotificationReceivedEvent(); // Give user a chance of soon as possible response.
						}

						// A one millisecond pause keeps the polling loop from spinning a core
						// while still reacting to server pushes almost at once.
						System.Threading.Thread.Sleep(1);

						// Resetting the timeout clock on every pass keeps CheckTimeout from firing
						// during a long IDLE wait; only the requested duration or a cancel ends
						// the loop, and the operation timeout restarts from each pass.
						ZeroTimeoutCounting();
					}

					// The server stays in IDLE until it receives DONE, and no other command is
					// accepted until then, so DONE must be sent on every exit from the loop,
					// including a cancel.
					IntSendALine("DONE");
					// After DONE the tagged completion of the IDLE command is awaited in Command
					// mode, which consumes any remaining untagged updates first.
					response = ReadResponse("IDLE", ImapResponseType.Command, tag, false);
					HandleImapResponse("IDLE", response);
					has_new |= (_queueNoti.Count > 0);
					InvokeNotificationReceivedEvent(); // Give user a chance of soon as possible response.
				}
				return has_new;
			}
			catch (Exception exc)
			{
				HandleImapException(exc);
				throw; // Must rethrow.
			}
			finally
			{
				AsyncEndLck();
			}
		}

		#region Properties

		/// <summary>
		/// Grace time in milliseconds that a cancelled operation has before CheckTimeout throws
		/// OperationCancelled; zero or less turns that limit off.
		/// </summary>
		private int _abTimeout = 3000;
		private ImapExtensions _clientEnabledExts = ImapExtensions.All;
        private readonly object _objSync = new object();
		/// <summary>
		/// Operation timeout in milliseconds measured from _timerStart; 60000 gives one minute
		/// without data before a Timeout exception.
		/// </summary>
		private int _operationTimeout = 60000;
		private TlsSslLogLevel _tlsSslLogLevel = TlsSslLogLevel.Partial;

		#endregion

		/// <summary>
		/// Determines whether any messages in this session or shared across the users within the mailbox has been deleted
		/// or re-indexed by another user.
		/// </summary>
		/// <remarks>This method is also useful to acknowledge that the connection is still alive.</remarks>
		/// <returns><b>True</b> if there are new messages in the inbox.</returns>
		public bool Noop()
		{
			return Noop(1);
		}

		/// <summary>
		/// Throws if the running operation has gone past its time limit, or if an abort was
		/// requested and the abort grace time has also passed.
		/// </summary>
		internal void CheckTimeout()
		{
			int tmpElapsed;

			lock (_objSync)
			{
				// Subtracting TickCount values stays correct across the wraparound of the tick
				// counter, because int subtraction wraps as well.
				tmpElapsed = Environment.TickCount - _timerStart;

				// An operation timeout of zero or less turns this check off.
				if ((_operationTimeout > 0) && (tmpElapsed > _operationTimeout))
				{
					throw new ImapException("Timeout exceeded.", MailClientExceptionStatus.Timeout);
				}

				// After Cancel, _timerStart is reset, so with _abTimeout at 3000 the operation has
				// about three seconds to finish before it fails as cancelled.
				if ((_isAborting) && (_abTimeout > 0) && (tmpElapsed > _abTimeout))
				{
					throw new ImapException("The operation was aborted.", MailClientExceptionStatus.OperationCancelled);
				}
			}
		}

		bool _isAborting;
		private NorraTix.AsyncResultEx _objAsync;
		private bool _isAuthenticated;
		private MailClientAuthenticationMethod[] _lstAuthTypes;
		private MailClientAuthenticationMethod[] _lstAuthTypesEx;
		/// <summary>
		/// Specifies the IMAP command that is executing.
		/// </summary>
		private string _executingCommand;

		bool _isConnected;
		private int _thisInT;

		private System.Text.Encoding _selectedEncoding;

		string _rawExts;
		INetworkSocketFactory _networkFactory;
		private int _id;
		/// <summary>
		/// Set while an operation holds the async lock; Cancel checks it to decide whether there is
		/// anything to abort.
		/// </summary>
		bool _asyncLocked; // Indicates other async operations on this object are locked.

		bool _disableLogin;

		/// <summary>
		/// Untagged server updates waiting to be reported; the Noop paths treat a non-empty queue
		/// as "new messages".
		/// </summary>
		private System.Collections.Queue _queueNoti;
		private bool _connectionSecured;
		private Mailbox _workingMailbox;
		private string _serverName;
		private PtrSocket _ptrSocket;
		private MailClientState _imapState;
		private ImapExtensions _serverSupportedExts;
		private string _imapItemTag;
		private MailClientTransferState _imapTransferState;
		private string _messageWelcome;

		#region Connect methods

		/// <summary>
		/// Shared by all instances and raised with Interlocked.Increment, so each client gets a
		/// distinct _id even when created on several threads.
		/// </summary>
		static int _idCount;

		/// <overloads>
		/// <summary>
		/// Establishes a connection to an IMAP server.
		/// </summary>
		/// </overloads>
		/// <summary>
		/// Establishes a connection to an IMAP server on the default port.
		/// </summary>
		/// <remarks>
        /// <para><img alt="UltimateMail Connection Icon" height="45" src="Connect.png" style="float: left; margin-right: 0.5em;" width="45" />The connection is established through the <see cref="INetworkSocketFactory"/> that is set, if any.</para>
        /// <para><b>SSL:</b> IMAP port usually for plain text connection (no encryption), port 143, is used even when establishing an encrypted connection.</para>
		/// </remarks>
		/// <param name="serverName">The hostname of the server to connect to.</param>
		/// <returns>The welcome message from the server is returned if any.</returns>
		/// <seealso cref="ImapClient.OnCertificateRequired">OnCertificateRequired Method</seealso>
		/// <seealso cref="ImapClient.OnCertificateReceived">OnCertificateReceived Method</seealso>
		public string Connect(string serverName) {
			return Connect(serverName, DefaultPort);
		}

		/// <summary>
		/// Establishes a connection to an IMAP server.
		/// </summary>
		/// <remarks>
        /// <para><img alt="UltimateMail Connection Icon" height="45" src="Connect.png" style="float: left; margin-right: 0.5em;" width="45" />The connection is established through the <see cref="INetworkSocketFactory"/> that is set, if any.</para>
		/// </remarks>
		/// <param name="serverName">The hostname of the server to connect to.</param>
		/// <param name="serverPort">The target port on <paramref name="serverName"/> to connect to.</param>
		/// <returns>The welcome message from the server is returned if any.</returns>
		/// <seealso cref="ImapClient.OnCertificateRequired">OnCertificateRequired Method</seealso>
		/// <seealso cref="ImapClient.OnCertificateReceived">OnCertificateReceived Method</seealso>
		public string Connect(string serverName, int serverPort) {
			return Connect(serverName, serverPort, null, SecurityMode.PlainText);
		}

		/// <summary>
		/// Establishes a connection to an IMAP server.
		/// </summary>
		/// <remarks>
        /// <para><img alt="UltimateMail Connection Icon" height="45" src="Connect.png" style="float: left; margin-right: 0.5em;" width="45" />The connection is established through the <see cref="INetworkSocketFactory"/> that is set, if any.</para>
        /// <para><b>SSL:</b> IMAP port usually for plain text connection (no encryption), port 143, is used even when establishing an encrypted connection.</para>
		/// </remarks>
		/// <param name="serverName">The hostname of the server to connect to.</param>
		/// <param name="serverPort">The target port on <paramref name="serverName"/> to connect to.</param>
		/// <param name="security">Use <see cref="SecurityMode"/> to specify the type of connection.</param>
		/// <returns>The welcome message from the server is returned if any.</returns>
		/// <seealso cref="ImapClient.OnCertificateRequired">OnCertificateRequired Method</seealso>
		/// <seealso cref="ImapClient.OnCertificateReceived">OnCertificateReceived Method</seealso>
		public string Connect(string serverName, int serverPort, SecurityMode security) {
			TlsSslSecuritySettings securitySettings = new TlsSslSecuritySettings();
			securitySettings.CertificateProvider = new NorraTix.Security.UltimateCertificateProvider(this, OnCertificateRequired);
			securitySettings.CertificateValidator = new NorraTix.Security.UltimateCertificateValidator(this, OnCertificateReceived);
			securitySettings.CommonName = serverName;
			return Connect(serverName, serverPort, securitySettings, security);
		}

		internal string Connect(string serverName, int serverPort, TlsSslSecuritySettings securitySettings, SecurityMode security) {
			if (serverName == null) {
				throw new ArgumentNullException("serverName");
			}

			// Whitespace is trimmed before validation, so " host " connects to "host" and a blank
			// name is reported as empty rather than invalid.
			serverName = serverName.Trim();
			if (serverName.Length == 0) {
				throw new ArgumentException("Hostname cannot be empty.", "serverName");
			}

			if (!ProxySocket.IsValidHost(serverName)) {
				throw new ArgumentException("Hostname is invalid.", "serverName");
			}

			// Ports must fall in the TCP range 1 to 65535; zero is rejected as well.
			if (serverPort < 1 || serverPort > 65535) {
				throw new ArgumentOutOfRangeException("serverPort", serverPort, "Port is out of range of valid values.");
			}

			AsyncBeginLck();
			try {
				try {
					ChangeImapConnState(MailClientState.Connecting);

					// The timeout clock starts before the socket is opened, so connecting, the TLS
					// handshake and the greeting all share one operation timeout.
					ZeroTimeoutCounting();

					// Connect to the server.
					string proxyStr = _networkFactory == null ? "NONE" : _networkFactory.ToString();
					TraceLog(
						System.Diagnostics.TraceEventType.Information, LogCategory.Info,
						"Connecting to {0}:{1} through proxy {4} [{2} v{3} (Evaluation Version)].",
	                    serverName, serverPort, "UltimateMail", GetType().Assembly.GetName().Version, proxyStr
					);
					_ptrSocket = new PtrSocket(this, _networkFactory, serverName, serverPort);
					_serverName = serverName;

					// Determine if we need to create a secure connection.
					if (security == SecurityMode.Secure) {
						_ptrSocket.EnableSecureLog(_tlsSslLogLevel, _tlsSslLogEvent);

						// Create default security settings if none were specified.
						if (securitySettings == null) {
							securitySettings = new TlsSslSecuritySettings();
						} else {
							// Caller settings are cloned so that filling in CommonName below never
							// changes an object the caller still holds.
							securitySettings = securitySettings.Clone();
						}

						// If the caller didn't specify CommonName, we set it by using the input serverName.
						if (string.IsNullOrEmpty(securitySettings.CommonName)) {
							securitySettings.CommonName = _serverName;
						}

						// Change the socket to a secure one.
						_ptrSocket.SecureConnection(securitySettings);
						_connectionSecured = true;
					}

					// Wait for welcome message from server.
					while (!_ptrSocket.DataPoll(1000000)) {
						CheckTimeout();
					}

					ImapResponse response = ReadResponse(null, ImapResponseType.Available, null, false);
					HandleImapResponse(null, response);

					// A BYE greeting means the server refuses the session; the socket is disposed
					// and cleared before throwing so no half-open connection remains.
					if (response.GetImapResponseInLine("BYE") != null)
					{
						_ptrSocket.Dispose();
						_ptrSocket = null;
						throw new ImapException("The server has closed the connection.", MailClientExceptionStatus.ConnectionClosed);
					}

					// Only an OK or PREAUTH greeting is accepted; PREAUTH is checked below after
					// OK.
					ImapResponseLine line = response.GetImapResponseInLine("OK") ?? response.GetImapResponseInLine("PREAUTH");
					if (line == null) {
						_ptrSocket.Dispose();
						_ptrSocket = null;
						throw new ImapException("Unexpected IMAP response.", MailClientExceptionStatus.InvalidResponse);
					}

					// A PREAUTH greeting means the session is already authenticated, so no login
					// is needed for this connection.
					if (response.GetImapResponseInLine("PREAUTH") != null)
					{
						_isAuthenticated = true;
					}

					// All commands are ok.
					ChangeImapConnState(MailClientState.Idle);

					// Servers may list capabilities inside the greeting; when they do not,
					// Capability receives null.
					ImapResponseLine capa_line = response.GetImapResponseInLine("OK", "CAPABILITY");
					if (capa_line != null) {
						Capability(capa_line.Parameters);
					} else {
						Capability(null);
					}

					// The connection counts as established only here, before STARTTLS, since
					// RealSecure runs commands over the open session.
					_isConnected = true;
					// SecureOnDemand starts plain and upgrades afterwards, so the greeting and
					// capabilities come in plain text.
					if (security == SecurityMode.SecureOnDemand) {
						RealSecure(securitySettings);
					}

					_messageWelcome = line.Description;
					// The async lock is released on the success path here only; on failure the
					// handlers below close the connection instead.
					AsyncEndLck();
					// When the greeting has no text after its code, the parameters are returned
					// instead, so the caller still gets the server's words.
					return String.IsNullOrEmpty(line.Description) ? line.Parameters : line.Description;
				}
				catch (System.Net.Sockets.SocketException exc) {
					// Every failure path closes the connection first so the client returns to a
					// disconnected state before the exception leaves.
					CloseConn();
					throw new ImapException(exc.Message, exc, MailClientExceptionStatus.SocketError);
				}
				catch (ProxySocketException exc) {
					CloseConn();
					MailClientExceptionStatus status;
					// Proxy socket statuses are mapped onto mail client statuses; any status not
					// listed becomes SocketError.
					switch (exc.Status) {
						case ProxySocketExceptionStatus.ConnectionFailed: status = MailClientExceptionStatus.ConnectionFailed; break;
						case ProxySocketExceptionStatus.ConnectionClosed: status = MailClientExceptionStatus.ConnectionClosed; break;
						case ProxySocketExceptionStatus.UnknownHost: status = MailClientExceptionStatus.UnknownHost; break;
						default: status = MailClientExceptionStatus.SocketError; break;
					}
					throw new ImapException(exc.Message, exc, status);
				}
				catch {
					CloseConn();
					throw;
				}
			}
			catch (Exception exc) {
				HandleImapException(exc);
				throw;
			}
		}

		private int _timerStart;

		TlsSslLogEventHandler _tlsSslLogEvent;

		#endregion

		#region Message Manipulation

		/// <summary>
		/// Moves a single message to another mailbox.
		/// </summary>
		/// <param name="sequenceNumber">The message sequence number to be moved.</param>
		/// <param name="destinationFolder">The mailbox name of the destination mailbox.</param>
		/// <seealso cref="ImapClient.MoveMessage(string,string)">MoveMessage Method (String, String)</seealso>
		/// <seealso cref="ImapClient.MoveMessage(ImapMessageIdSet,string)">MoveMessage Method (ImapMessageIdSet, String)</seealso>
		public void MoveMessage(int sequenceNumber, string destinationFolder)
		{
			// The move is a copy followed by setting the Deleted flag; the message stays in the
			// source mailbox until it is expunged.
			CopyMessage(sequenceNumber, destinationFolder);
			// If the copy throws, the source message is never flagged, so a failed move loses
			// nothing.
			DeleteMessage(sequenceNumber);
		}

		/// <summary>
		/// Moves a single message to another mailbox.
		/// </summary>
		/// <remarks>This method allows you to move a single message specified with the message
		/// unique ID number to another mailbox, assuming the destination mailbox can store the message
		/// (is capable).
		/// <para>Any particular message can be specified with the MailMessage.UniqueId property.</para></remarks>
		/// <overloads>
		/// <summary>
		/// Moves a single message to another mailbox.
		/// </summary>
		/// </overloads>
		/// <param name="uniqueId">The message unique ID to be moved.</param>
		/// <param name="destinationFolder">The mailbox name of the destination mailbox.</param>
		/// <seealso cref="ImapClient.MoveMessage(int,string)">MoveMessage Method (Int32, String)</seealso>
		/// <seealso cref="ImapClient.MoveMessage(ImapMessageIdSet,string)">MoveMessage Method (ImapMessageIdSet, String)</seealso>
		public void MoveMessage(string uniqueId, string destinationFolder)
		{
			CopyMessage(uniqueId, destinationFolder);
			DeleteMessage(uniqueId);
		}

		/// <summary>
		/// Moves a set of messages to another mailbox.
		/// </summary>
		/// <remarks>This method allows you to move a set of messages specified with a message set <paramref name="messageSet"/>
		/// to another mailbox, assuming the destination mailbox can store the messages
		/// (is capable).
		/// <para>Creating message ID set is done via ImapMessageIdSet class. Please check
		/// its members for more information about creating message ID set and usage.</para></remarks>
		/// <overloads>
		/// <summary>
		/// Moves a set of messages to another mailbox.
		/// </summary>
		/// </overloads>
		/// <param name="messageSet">A message set that specifies messages to be moved.</param>
		/// <param name="destinationFolder">The mailbox name of the destination mailbox.</param>
		/// <seealso cref="ImapClient.MoveMessage(int,string)">MoveMessage Method (Int32, String)</seealso>
		/// <seealso cref="ImapClient.MoveMessage(string,string)">MoveMessage Method (String, String)</seealso>
		/// <seealso cref="ImapMessageIdSet"/>
		public void MoveMessage(ImapMessageIdSet messageSet, string destinationFolder)
		{
			CopyMessage(messageSet, destinationFolder);
			DeleteMessage(messageSet);
		}

		/// <summary>
		/// Copies a set of messages to another mailbox.
		/// </summary>
		/// <remarks>This method allows you to copy a set of messages specified with a message set <paramref name="messageSet"/>
		/// to another mailbox, assuming the destination mailbox can store the message
		/// (is capable).
		/// <para>Creating message ID set is done via ImapMessageIdSet class. Please check
		/// its members for more information about creating message ID set and usage.</para></remarks>
		/// <overloads>
		/// Copies a set of messages to another mailbox.
		/// </overloads>
		/// <param name="messageSet">A message set that specifies messages to be copied.</param>
		/// <param name="destinationFolder">The mailbox name of the destination mailbox.</param>
		/// <seealso cref="ImapClient.CopyMessage(int,string)">CopyMessage Method (Int32, String)</seealso>
		/// <seealso cref="ImapClient.CopyMessage(string,string)">CopyMessage Method (String, String)</seealso>
		/// <seealso cref="ImapMessageIdSet"/>
		public void CopyMessage(ImapMessageIdSet messageSet, string destinationFolder)
		{
			if (messageSet == null) {
				throw new ArgumentNullException("messageSet");
			}

			if (destinationFolder == null) {
				throw new ArgumentNullException("destinationFolder");
			}

			if (destinationFolder.Length == 0) {
				throw new ArgumentException("String cannot have zero length.", "destinationFolder");
			}

			// An empty set returns before any lock or server call, so it works even when not
			// connected or authenticated.
			if (messageSet.Count == 0)
			{
				return;
			}

			AsyncBeginLck();
			try
			{
				CheckAuthenticated();

				// COPY works on the selected mailbox, so a selection is required first.
				if (_workingMailbox == null) {
					throw new InvalidOperationException("No mailbox is selected.");
				}

				// The UIDVALIDITY of the selected mailbox is passed to the set builder, so the set
				// is tied to the mailbox it was built for.
				uint uid_validity = _workingMailbox._validityUid;

				System.Text.StringBuilder message_seq = messageSet.IntGetSequence(uid_validity);
				// Sets made of unique IDs need the UID form of COPY; plain COPY would read those
				// numbers as sequence numbers.
				if (messageSet.IdentificationMethod == ImapIdentificationMethod.MessageId)
				{
					// Mailbox names are sent in modified UTF-7, the IMAP encoding for non-ASCII
					// folder names.
					RunCommand("UID COPY", null, message_seq, ImapComUtil.ToModUtf7(destinationFolder));
				}
				else
				{
					RunCommand("COPY", null, message_seq, ImapComUtil.ToModUtf7(destinationFolder));
				}
			}
			catch (Exception exc) {
				HandleImapException(exc);
				throw;
			}
			finally
			{
				AsyncEndLck();
			}
		}

		/// <summary>
		/// Copies a single message to another mailbox.
		/// </summary>
		/// <param name="sequenceNumber">The message sequence number to be copied.</param>
		/// <param name="destinationFolder">The mailbox name of the destination mailbox.</param>
		/// <seealso cref="ImapClient.CopyMessage(string,string)">CopyMessage Method (String, String)</seealso>
		/// <seealso cref="ImapClient.CopyMessage(ImapMessageIdSet,string)">CopyMessage Method (ImapMessageIdSet, String)</seealso>
		public void CopyMessage(int sequenceNumber, string destinationFolder)
		{
			CopyMessage(ImapMessageIdSet.ConstructMessageSet(sequenceNumber), destinationFolder);
		}

		/// <summary>
		/// Copies a single message to another mailbox.
		/// </summary>
		/// <remarks>This method allows you to copy a single message specified with the message
		/// unique ID number to another mailbox, assuming the destination mailbox can store the message
		/// (is capable).
		/// <para>Any particular message can be specified with the MailMessage.UniqueId property.</para></remarks>
		/// <overloads>
		/// <summary>
		/// Copies a single message to another mailbox.
		/// </summary>
		/// </overloads>
		/// <param name="uniqueId">The message unique ID to be copied.</param>
		/// <param name="destinationFolder">The mailbox name of the destination mailbox.</param>
		/// <seealso cref="ImapClient.CopyMessage(int,string)">CopyMessage Method (Int32, String)</seealso>
		/// <seealso cref="ImapClient.CopyMessage(ImapMessageIdSet,string)">CopyMessage Method (ImapMessageIdSet, String)</seealso>
		public void CopyMessage(string uniqueId, string destinationFolder)
		{
			CopyMessage(ImapMessageIdSet.ConstructMessageSet(uniqueId), destinationFolder);
		}

		#endregion

		#region Mailbox Manipulation

		/// <summary>
		/// Creates a new mailbox on the IMAP server capable of storing mail messages.
		/// </summary>
		/// <param name="mailbox">The mailbox name of the mailbox to create.</param>
		/// <seealso cref="ImapClient.DeleteMailbox">DeleteMailbox Method</seealso>
		/// <seealso cref="ImapClient.ListMailboxes()">ListMailboxes Method (String)</seealso>
		/// <seealso cref="ImapClient.MailboxExists">MailboxExists Method</seealso>
		public void CreateMailbox(string mailbox)
		{
			if (mailbox == null) {
				throw new ArgumentNullException("mailbox");
			}

			if (mailbox.Length == 0) {
				throw new ArgumentException("String cannot have zero length.", "mailbox");
			}

			LockAndRunCommand("CREATE", ImapComUtil.ToModUtf7(mailbox));
		}

		/// <summary>
		/// Permanently removes a mailbox from the IMAP server, deleting any messages along with the mailbox as well.
		/// </summary>
		/// <param name="mailbox">The mailbox name of the mailbox to delete.</param>
		/// <remarks>Any or all existing e-mail messages within the mailbox will be permanently removed.</remarks>
		/// <seealso cref="ImapClient.CreateMailbox">CreateMailbox Method</seealso>
		/// <seealso cref="ImapClient.ListMailboxes()">ListMailboxes Method (String)</seealso>
		/// <seealso cref="ImapClient.MailboxExists">MailboxExists Method</seealso>
		public void DeleteMailbox(string mailbox)
		{
			if (mailbox == null) {
				throw new ArgumentNullException("mailbox");
			}

			if (mailbox.Length == 0) {
				throw new ArgumentException("String cannot have zero length.", "mailbox");
			}

			LockAndRunCommand("DELETE", ImapComUtil.ToModUtf7(mailbox));
		}

		#endregion

		#region Message Flags

		/// <summary>
		/// Marks a message set for deletion.
		/// </summary>
		/// <param name="messageSet">The set of messages to be deleted.</param>
		/// <seealso cref="ImapClient.DeleteMessage(int)">DeleteMessage Method (Int32)</seealso>
		/// <seealso cref="ImapClient.DeleteMessage(string)">DeleteMessage Method (String)</seealso>
		public void DeleteMessage(ImapMessageIdSet messageSet)
		{
			// Deleting only adds the Deleted flag; other flags on the messages are kept.
			Flag(messageSet, ImapFlagModifier.Add, ImapMessageFlags.Deleted, (string[])null);
		}

		/// <summary>
		/// Marks a single message for deletion.
		/// </summary>
		/// <remarks>This method allows you to mark a particular message for deletion based on its message
		/// ID sequence number.
		/// <para>Any particular message sequence number can be specified with the ImapMessage.SequenceNumber property.</para></remarks>
		/// <overloads>
		/// <summary>
		/// Marks a single message for deletion.
		/// </summary>
		/// </overloads>
		/// <param name="sequenceNumber">The message sequence number to be deleted.</param>
		/// <seealso cref="ImapClient.DeleteMessage(string)">DeleteMessage Method (String)</seealso>
		/// <seealso cref="ImapClient.DeleteMessage(ImapMessageIdSet)">DeleteMessage Method (ImapMessageIdSet)</seealso>
		public void DeleteMessage(int sequenceNumber)
		{
			Flag(ImapMessageIdSet.ConstructMessageSet(sequenceNumber), ImapFlagModifier.Add, ImapMessageFlags.Deleted, (string[])null);
		}

		/// <summary>
		/// Marks a single message for deletion.
		/// </summary>
		/// <remarks>This method allows you to mark a particular message for deletion based on its unique ID.
		/// <para>Any particular message unique ID can be specified with the ImapMessage.UniqueId property.</para></remarks>
		/// <overloads>
		/// <summary>
		/// Marks a single message for deletion.
		/// </summary>
		/// </overloads>
		/// <param name="uniqueId">The message unique ID to be deleted.</param>
		/// <seealso cref="ImapClient.DeleteMessage(int)">DeleteMessage Method (Int32)</seealso>
		/// <seealso cref="ImapClient.DeleteMessage(ImapMessageIdSet)">DeleteMessage Method (ImapMessageIdSet)</seealso>
		public void DeleteMessage(string uniqueId)
		{
			Flag(ImapMessageIdSet.ConstructMessageSet(uniqueId), ImapFlagModifier.Add, ImapMessageFlags.Deleted, (string[])null);
		}

		#endregion

		/// <summary>
		/// Issues LOGOUT command and disconnects from the IMAP server.
		/// </summary>
		/// <remarks>The server will not accept any other commands.</remarks>
		/// <seealso cref="ImapClient.OnDisconnected">OnDisconnected Method</seealso>
		public string Disconnect() {
			AsyncBeginLck();
			try {
				// Disconnecting twice returns an empty string and does nothing more.
				if (_imapState == MailClientState.Disconnected) {
					AsyncEndLck();
					return "";
				}

				try {
					// LOGOUT is sent only from the Idle state; in any other state the connection
					// is simply closed.
					if (_imapState == MailClientState.Idle) {
						ImapResponse tmpResp = RunCommand("LOGOUT", null);
						InvokeNotificationReceivedEvent();
						_workingMailbox = null;
						return tmpResp.ResponseDescription;
					}
				}
				catch (InvalidOperationException) {
				}
				catch (ImapException) {
				}
				finally {
					// The socket is always closed, even after a LOGOUT error, so Disconnect always
					// leaves the client disconnected.
					CloseConn();
				}
				return "";
			}
			catch (Exception exc) {
				HandleImapException(exc);
				throw;
			}
		}

		/// <summary>
		/// Determines if a mailbox with the specified name exists.
		/// </summary>
		/// <param name="mailbox">The mailbox name to search for.</param>
		/// <returns>Returns <b>true</b> if the specified mailbox exists; otherwise, <b>false</b>.</returns>
		/// <remarks>This method first searches for the specified mailbox name. If the folder
		/// is found it returns true, otherwise it returns false.</remarks>
		/// <seealso cref="ImapClient.CreateMailbox">CreateMailbox Method</seealso>
		/// <seealso cref="ImapClient.DeleteMailbox">DeleteMailbox Method</seealso>
		/// <seealso cref="ImapClient.ListMailboxes()">ListMailboxes Method (String)</seealso>
		public bool MailboxExists(string mailbox) {
			// An empty name or a bare delimiter means the root, which always exists, so no server
			// call is made.
			if (string.IsNullOrEmpty(mailbox) || mailbox == "\\" || mailbox == "/") {
				return true;
			}

			// Wildcards are rejected because the name is passed to a LIST query, where they would
			// match other mailboxes.
			if (mailbox.IndexOfAny(CharFolder) >= 0) {
				throw new ArgumentException("The specified mailbox ame contains special wildcard characters.", "mailbox");
			}

			AsyncBeginLck();
			try {
				CheckAuthenticated();
				// A null result from the folder lookup means no mailbox of that exact name was
				// listed.
				return IntGetFolderList(mailbox, false) != null;
			}
			catch (Exception exc) {
				HandleImapException(exc);
				throw;
			}
			finally {
				AsyncEndLck();
			}
		}

		#region Listing mailbox methods

		/// <summary>
		/// Queries an IMAP server for information about the specific mailbox.
		/// </summary>
		/// <remarks>Requires authentication to be successfully performed before making this call.
		/// <para><b>UIDNEXT:</b> Specifies the unique ID that will most likely be assigned to
		/// the next message added to this mailbox.</para>
		/// <para><b>MessagesCount:</b> Specifies the total number of messages in the mailbox.</para>
		/// <para><b>RecentMessagesCount:</b> Indicates the number of messages with the <b>ImapMessageFlags.Recent</b> flag set
		/// in the mailbox. This is assigned only to new messages that have not been seen by
		/// any other client.</para>
		/// <para><b>UnseenMessagesCount:</b> The total number of messages in the mailbox that do not have the <b>ImapMessageFlags.Seen</b> flag set.</para>
		/// </remarks>
		/// <param name="mailbox">The mailbox name to get information about.</param>
		/// <returns>Returns information about the specific mailbox.</returns>
		public Mailbox GetMailboxInfo(string mailbox)
		{
			if (mailbox == null) {
				throw new ArgumentNullException("mailbox");
			}

			if (mailbox.Length == 0) {
				throw new ArgumentException("String cannot have zero length.", "mailbox");
			}

			// STATUS asks for exactly these five items, which Mailbox.ProcessImapStatus reads
			// back.
			System.Text.StringBuilder qry_fields = new System.Text.StringBuilder("(MESSAGES RECENT UNSEEN UIDNEXT UIDVALIDITY)");

			ImapResponse response = LockAndRunCommand("STATUS", ImapComUtil.ToModUtf7(mailbox), qry_fields);
			ImapResponseLine line = response.GetImapResponseInLine("STATUS", null);
			// A tagged OK without an untagged STATUS line is still treated as an invalid response.
			if (line == null || line.Parameters == null) {
				throw new ImapException(string.Format(System.Globalization.CultureInfo.InvariantCulture, "Missing expected '{0}' response.", "STATUS"), MailClientExceptionStatus.InvalidResponse);
			}

			ImapItem item = ImapItem.ConvertFrom(line.Parameters, response, _selectedEncoding);

			return Mailbox.ProcessImapStatus(mailbox, item);
		}

		/// <summary>
		/// Retrieves a list of all the mailbox.
		/// </summary>
		/// <returns>Returns a collection of mailbox.</returns>
		/// <seealso cref="MailboxCollection"/>
		/// <seealso cref="ImapClient.CreateMailbox">CreateMailbox Method</seealso>
		/// <seealso cref="ImapClient.DeleteMailbox">DeleteMailbox Method</seealso>
		/// <seealso cref="ImapClient.MailboxExists">MailboxExists Method</seealso>
		public MailboxCollection ListMailboxes() {
			return ListMailboxes("", false, false);
		}

		/// <summary>
		/// Retrieves a list of specific mailboxes.
		/// </summary>
		/// <param name="mailbox">Specifies the IMAP mailbox to search for.</param>
		/// <returns>Returns a collection of mailbox.</returns>
		/// <remarks>
		/// <para>The <paramref name="mailbox"/> parameter supports various characters that may be used
		/// to specify mailbox that are similar to regular expressions.</para>
		/// <para>The <b>character</b> * indicates zero or more characters or another level of
		/// recursion, it can be used anywhere in <paramref name="mailbox"/> such as at the beginning or the end.</para>
		/// <para>The <b>character</b> % indicates any characters. If it is preceded by a path
		/// path delimiter it will match only one level of recursion. It can be used
		/// anywhere in <paramref name="mailbox"/>, e.g. at the beginning or the end.</para>
		/// </remarks>
		/// <overloads>
		/// <summary>
		/// Retrieves a list of specific mailboxes.
		/// </summary>
		/// </overloads>
		/// <seealso cref="MailboxCollection"/>
		/// <seealso cref="ImapClient.CreateMailbox">CreateMailbox Method</seealso>
		/// <seealso cref="ImapClient.DeleteMailbox">DeleteMailbox Method</seealso>
		/// <seealso cref="ImapClient.MailboxExists">MailboxExists Method</seealso>
		public MailboxCollection ListMailboxes(string mailbox) {
			return ListMailboxes(mailbox, false, false);
		}

		/// <summary>
		/// Retrieves a list of specific mailboxes, optionally only those you are subscribed to.
		/// </summary>
		/// <param name="mailbox">Specifies the IMAP mailbox to search for.</param>
		/// <param name="subscribedOnly">If set to <b>true</b>, only your subscribed mailbox within the <paramref name="mailbox"/>
		/// will be returned.</param>
		/// <returns>Returns a collection of mailbox.</returns>
		/// <seealso cref="MailboxCollection"/>
		/// <seealso cref="ImapClient.CreateMailbox">CreateMailbox Method</seealso>
		/// <seealso cref="ImapClient.DeleteMailbox">DeleteMailbox Method</seealso>
		/// <seealso cref="ImapClient.ListMailboxes()">ListMailboxes Method (String)</seealso>
		/// <seealso cref="ImapClient.MailboxExists">MailboxExists Method</seealso>
		public MailboxCollection ListMailboxes(string mailbox, bool subscribedOnly) {
			return ListMailboxes(mailbox, subscribedOnly, false);
		}

		/// <summary>
		/// Retrieves a list of specific mailboxes, optionally only those you are subscribed to.
		/// </summary>
		/// <param name="mailbox">Specifies the IMAP mailbox to search for.</param>
		/// <param name="subscribedOnly">If set to <b>true</b>, only your subscribed mailbox within the <paramref name="mailbox"/>
		/// will be returned.</param>
		/// <param name="recursive">If set to <b>true</b>, all levels below <paramref name="mailbox"/> are listed; otherwise only one level.</param>
		/// <returns>Returns a collection of mailbox.</returns>
		/// <remarks>
		/// <para>The <paramref name="mailbox"/> parameter supports various characters that may be used
		/// to specify mailbox that are similar to regular expressions.</para>
		/// <para>The <b>character</b> * indicates zero or more characters or another level of
		/// recursion, it can be used anywhere in <paramref name="mailbox"/> such as at the beginning or the end.</para>
		/// <para>The <b>character</b> % indicates any characters. If it is preceded by a path
		/// path delimiter it will match only one level of recursion. It can be used
		/// anywhere in <paramref name="mailbox"/>, e.g. at the beginning or the end.</para>
		/// </remarks>
		/// <seealso cref="MailboxCollection"/>
		/// <seealso cref="ImapClient.CreateMailbox">CreateMailbox Method</seealso>
		/// <seealso cref="ImapClient.DeleteMailbox">DeleteMailbox Method</seealso>
		/// <seealso cref="ImapClient.ListMailboxes()">ListMailboxes Method (String)</seealso>
		/// <seealso cref="ImapClient.MailboxExists">MailboxExists Method</seealso>
		public MailboxCollection ListMailboxes(string mailbox, bool subscribedOnly, bool recursive) {
			AsyncBeginLck();
			try
			{
				CheckAuthenticated();

				// The root is listed with "*" for all levels or "%" for one level.
				if (string.IsNullOrEmpty(mailbox) || mailbox == "\\" || mailbox == "/") {
					mailbox = recursive ? "*" : "%";
				} else if (mailbox.IndexOfAny(CharFolder) < 0) {
					Mailbox folder = IntGetFolderList(mailbox, true);
					if (folder == null) {
						throw new ImapException("Folder not found.", MailClientExceptionStatus.OperationFailed);
					}

					mailbox = folder.Name;
					// The delimiter is added only when missing, so "Work/" does not become
					// "Work//%".
					if (folder.LevelsDelimiter.Length > 0 && !mailbox.EndsWith(folder.LevelsDelimiter)) {
						mailbox += folder.LevelsDelimiter;
					}

					mailbox += recursive ? '*' : '%';
				} else {
					// With wildcards given, only the last character is changed to match the
					// recursive flag; other wildcards in the pattern stay as written.
					if (recursive) {
						if (mailbox.EndsWith("%")) {
							mailbox = mailbox.Substring(0, mailbox.Length - 1) + '*';
						}
					} else {
						if (mailbox.EndsWith("*")) {
							mailbox = mailbox.Substring(0, mailbox.Length - 1) + '%';
						}
					}
				}

				string cmd;
				if (subscribedOnly) {
					cmd = "LSUB";
				} else {
					// XLIST is used only when both sides allow it; it answers with XLIST lines, so
					// the result filter below matches the command name.
					if ((_serverSupportedExts & _clientEnabledExts & ImapExtensions.Xlist) != 0) {
						cmd = "XLIST";
					} else {
						cmd = "LIST";
					}
				}

				// The empty reference name makes the pattern read from the root of the mailbox
				// hierarchy.
				ImapResponse response = RunCommand(cmd, null, "", ImapComUtil.ToModUtf7(mailbox));

				MailboxCollection tmpLst = new MailboxCollection();
				foreach (ImapResponseLine line in response.IntGetAllLines()) {
					// Only lines whose code matches the command sent are turned into mailboxes;
					// other untagged lines are skipped.
					if (line.ResponseCode == cmd) {
						Mailbox folder = Mailbox.ProcessFolder(ImapItem.ConvertFrom(line.Parameters, response, _selectedEncoding), cmd);

						tmpLst.AddInternal(folder);
					}
				}
				return tmpLst;
			}
			catch (Exception exc) {
				HandleImapException(exc);
				throw;
			}
			finally {
				AsyncEndLck();
			}
		}
		#endregion

		#region Message Operations

		/// <summary>
		/// Downloads a message header and body.
		/// </summary>
		/// <param name="sequenceNumber">The sequence number of the message to download.</param>
		/// <returns>A <see cref="MailMessage"/> object containing the message downloaded.</returns>
		/// <seealso cref="MailMessage"/>
		/// <seealso cref="ImapClient.DownloadMailMessage(int,EnvelopeParts)">DownloadMailMessage Method (Int32, EnvelopeParts)</seealso>
		/// <seealso cref="ImapClient.DownloadMailMessage(string)">DownloadMailMessage Method (String)</seealso>
		/// <seealso cref="ImapClient.DownloadMailMessage(string,EnvelopeParts)">DownloadMailMessage Method (String, EnvelopeParts)</seealso>
		public MailMessage DownloadMailMessage(int sequenceNumber) {
			return new MailMessage(this.GetMimeMessage(sequenceNumber));
		}

		/// <summary>
		/// Downloads a message header and body.
		/// </summary>
		/// <param name="uniqueId">The unique ID of the message to download.</param>
		/// <returns>A <see cref="MailMessage"/> containing the message downloaded.</returns>
		/// <seealso cref="MailMessage"/>
		/// <seealso cref="ImapClient.DownloadMailMessage(int)">DownloadMailMessage Method (Int32)</seealso>
		/// <seealso cref="ImapClient.DownloadMailMessage(int,EnvelopeParts)">DownloadMailMessage Method (Int32, EnvelopeParts)</seealso>
		/// <seealso cref="ImapClient.DownloadMailMessage(string,EnvelopeParts)">DownloadMailMessage Method (String, EnvelopeParts)</seealso>
		public MailMessage DownloadMailMessage(string uniqueId) {
			return new MailMessage(this.GetMimeMessage(uniqueId));
		}

		/// <overloads>
		/// <summary>
		/// Downloads the specified message to a stream or a file.
		/// </summary>
		/// </overloads>
		/// <summary>
		/// Downloads the specified message to a stream.
		/// </summary>
		/// <param name="sequenceNumber">The sequence number of the message to download.</param>
		/// <param name="output">The stream to save the message to.</param>
		/// <returns>The length in bytes of the message downloaded.</returns>
		/// <seealso cref="ImapClient.DownloadMessage(int,string)">DownloadMessage Method (Int32, String)</seealso>
		/// <seealso cref="ImapClient.DownloadMessage(string,System.IO.Stream)">DownloadMessage Method (String, Stream)</seealso>
		/// <seealso cref="ImapClient.DownloadMessage(int,System.IO.Stream,long,int)">DownloadMessage Method (Int32, Stream, Int64, Int32)</seealso>
		public long DownloadMessage(int sequenceNumber, System.IO.Stream output) {
			if (output == null) {
				throw new ArgumentNullException("output");
			}

			if (!output.CanWrite) {
				throw new System.IO.IOException("Stream is not writable.");
			}

			// Offset and length of -1 ask for the whole message; the two-argument overloads never
			// pass a range.
			byte[] data = DownloadMessage(sequenceNumber, HeaderItems.AllMime, -1, -1);

			output.Write(data, 0, data.Length);

			return data.Length;
		}

		/// <summary>
		/// Downloads the specified message to a file.
		/// </summary>
		/// <param name="sequenceNumber">The sequence number of the message to download.</param>
		/// <param name="fileName">The name of the file to create.</param>
		/// <returns>The length in bytes of the message downloaded.</returns>
		/// <seealso cref="ImapClient.DownloadMessage(int,System.IO.Stream)">DownloadMessage Method (Int32, Stream)</seealso>
		/// <seealso cref="ImapClient.DownloadMessage(int,System.IO.Stream,long,int)">DownloadMessage Method (Int32, Stream, Int64, Int32)</seealso>
		/// <seealso cref="ImapClient.DownloadMessage(string,string)">DownloadMessage Method (String, String)</seealso>
		/// <seealso cref="ImapClient.DownloadMessage(int,string,long,int)">DownloadMessage Method (Int32, String, Int64, Int32)</seealso>
		public long DownloadMessage(int sequenceNumber, string fileName) {
			if (fileName == null) {
				throw new ArgumentNullException("fileName");
			}

			if (fileName.Length == 0) {
				throw new ArgumentException("Path cannot be empty.", "fileName");
			}

			// The id is checked before File.Create, so an invalid id does not leave an empty file
			// behind.
			ImapMessageIdSet.CheckMessageSet(sequenceNumber);

			// File.Create overwrites an existing file, and the using block closes it even when the
			// download throws.
			using (System.IO.Stream file = System.IO.File.Create(fileName)) {
				return DownloadMessage(sequenceNumber, file);
			}
		}

		/// <summary>
		/// Downloads the specified message to a stream.
		/// </summary>
		/// <param name="uniqueId">The unique ID of the message to download.</param>
		/// <param name="output">The stream to save the message to.</param>
		/// <returns>The length in bytes of the message downloaded.</returns>
		/// <seealso cref="ImapClient.DownloadMessage(string,string)">DownloadMessage Method (String, String)</seealso>
		/// <seealso cref="ImapClient.DownloadMessage(int,System.IO.Stream,long,int)">DownloadMessage Method (Int32, Stream, Int64, Int32)</seealso>
		/// <seealso cref="ImapClient.DownloadMessage(string,System.IO.Stream,long,int)">DownloadMessage Method (String, Stream, Int64, Int32)</seealso>
		public long DownloadMessage(string uniqueId, System.IO.Stream output) {
			if (output == null) {
				throw new ArgumentNullException("output");
			}

			if (!output.CanWrite) {
				throw new System.IO.IOException("Stream is not writable.");
			}

			byte[] data = DownloadMessage(uniqueId, HeaderItems.AllMime, -1, -1);

			output.Write(data, 0, data.Length);

			return data.Length;
		}

		/// <summary>
		/// Downloads the specified message to a file.
		/// </summary>
		/// <param name="uniqueId">The unique ID of the message to download.</param>
		/// <param name="fileName">The name of the file to create.</param>
		/// <returns>The length in bytes of the message downloaded.</returns>
		/// <seealso cref="ImapClient.DownloadMessage(string,System.IO.Stream)">DownloadMessage Method (String, Stream)</seealso>
		/// <seealso cref="ImapClient.DownloadMessage(int,string,long,int)">DownloadMessage Method (Int32, String, Int64, Int32)</seealso>
		/// <seealso cref="ImapClient.DownloadMessage(string,System.IO.Stream,long,int)">DownloadMessage Method (String, Stream, Int64, Int32)</seealso>
		public long DownloadMessage(string uniqueId, string fileName) {
			if (fileName == null) {
				throw new ArgumentNullException("fileName");
			}

			if (fileName.Length == 0) {
				throw new ArgumentException("Path cannot be empty.", "fileName");
			}

			ImapMessageIdSet.CheckMessageSet(uniqueId);

			using (System.IO.Stream file = System.IO.File.Create(fileName)) {
				return DownloadMessage(uniqueId, file);
			}
		}

		/// <summary>
		/// Downloads part of the the specified message to a stream.
		/// </summary>
		/// <remarks>
		/// <para>The returned length is the specified length of byes requested. If the method succeeds
		/// but returns a count smaller than the requested number of bytes, it means the
		/// end of the message has been reached.</para>
		/// <para>You can fine-tune/choose the parts of the message you wish to
		/// download by manipulating the value of the <paramref name="remoteOffset"/> parameter.</para>
		/// <para>Note: This method does not guarantee a certain file size given the <paramref name="length"/>, you should rely on the returned length by this 
		/// method to determine the actual number of bytes downloaded.</para>
		/// </remarks>
		/// <param name="sequenceNumber">The sequence number of the message to download.</param>
		/// <param name="output">The stream to save the message to.</param>
		/// <param name="remoteOffset">The offset in bytes, starting from zero, indicating where the download should take place first. Specify 0 to download the whole message.</param>
		/// <param name="length">The length in bytes of the message to download. Actual number of bytes downloaded may be smaller if end of file is reached, or if the requested offset is too big. Specify -1 to download all the available and requested bytes.</param>
		/// <returns>The length in bytes of the message downloaded.</returns>
		/// <seealso cref="ImapClient.DownloadMessage(int,System.IO.Stream)">DownloadMessage Method (Int32, Stream)</seealso>
		/// <seealso cref="ImapClient.DownloadMessage(string,System.IO.Stream,long,int)">DownloadMessage Method (String, Stream, Int64, Int32)</seealso>
		public long DownloadMessage(int sequenceNumber, System.IO.Stream output, long remoteOffset, int length) {
			if (output == null) {
				throw new ArgumentNullException("output");
			}

			if (!output.CanWrite) {
				throw new System.IO.IOException("Stream is not writable.");
			}

			// Offsets below zero are rejected; length is not checked here and -1 means all
			// remaining bytes.
			if (remoteOffset < 0) {
				throw new ArgumentOutOfRangeException("remoteOffset", remoteOffset, "Argument is out of range of valid values.");
			}

			byte[] data = DownloadMessage(sequenceNumber, HeaderItems.AllMime, remoteOffset, length);

			output.Write(data, 0, data.Length);

			return data.Length;
		}

		/// <summary>
		/// Downloads part of the the specified message from the specific offset to a file.
		/// </summary>
		/// <param name="sequenceNumber">The sequence number of the message to download.</param>
		/// <param name="fileName">The name of the file to create.</param>
		/// <param name="remoteOffset">The offset in bytes, starting from zero, indicating where the download should take place first. Specify 0 to download the whole message.</param>
		/// <param name="length">The length in bytes of the message to download. Actual number of bytes downloaded may be smaller if end of file is reached, or if the requested offset is too big. Specify -1 to download all the available and requested bytes.</param>
		/// <returns>The length, in bytes, of the message the method returned.</returns>
		/// <seealso cref="ImapClient.DownloadMessage(int,System.IO.Stream,long,int)">DownloadMessage Method (Int32, Stream, Int64, Int32)</seealso>
		/// <seealso cref="ImapClient.DownloadMessage(string,string,long,int)">DownloadMessage Method (String, String, Int64, Int32)</seealso>
		public long DownloadMessage(int sequenceNumber, string fileName, long remoteOffset, int length) {
			if (fileName == null) {
				throw new ArgumentNullException("fileName");
			}

			if (fileName.Length == 0) {
				throw new ArgumentException("Path cannot be empty.", "fileName");
			}

			if (remoteOffset < 0) {
				throw new ArgumentOutOfRangeException("remoteOffset", remoteOffset, "Argument is out of range of valid values.");
			}

			ImapMessageIdSet.CheckMessageSet(sequenceNumber);

			using (System.IO.Stream file = System.IO.File.Create(fileName)) {
				return DownloadMessage(sequenceNumber, file, remoteOffset, length);
			}
		}

		/// <summary>
		/// Downloads part of the the specified message to a stream.
		/// </summary>
		/// <param name="uniqueId">The unique ID of the message to download.</param>
		/// <param name="output">The stream to save the message to.</param>
		/// <param name="remoteOffset">The offset in bytes, starting from zero, indicating where the download should take place first. Specify 0 to download the whole message.</param>
		/// <param name="length">The length in bytes of the message to download. Actual number of bytes downloaded may be smaller if end of file is reached, or if the requested offset is too big. Specify -1 to download all the available and requested bytes.</param>
		/// <returns>The length, in bytes, of the message the method returned.</returns>
		/// <seealso cref="ImapClient.DownloadMessage(string,System.IO.Stream)">DownloadMessage Method (String, Stream)</seealso>
		/// <seealso cref="ImapClient.DownloadMessage(int,System.IO.Stream,long,int)">DownloadMessage Method (Int32, Stream, Int64, Int32)</seealso>
		public long DownloadMessage(string uniqueId, System.IO.Stream output, long remoteOffset, int length) {
			if (output == null) {
				throw new ArgumentNullException("output");
			}

			if (!output.CanWrite) {
				throw new System.IO.IOException("Stream is not writable.");
			}

			if (remoteOffset < 0) {
				throw new ArgumentOutOfRangeException("remoteOffset", remoteOffset, "Argument is out of range of valid values.");
			}

			byte[] data = DownloadMessage(uniqueId, HeaderItems.AllMime, remoteOffset, length);

			output.Write(data, 0, data.Length);

			return data.Length;
		}

		/// <summary>
		/// Downloads part of the the specified message from the specific offset to a file.
		/// </summary>
		/// <param name="uniqueId">The unique ID of the message to download.</param>
		/// <param name="fileName">The name of the file to create.</param>
		/// <param name="remoteOffset">The offset in bytes, starting from zero, indicating where the download should take place first. Specify 0 to download the whole message.</param>
		/// <param name="length">The length in bytes of the message to download. Actual number of bytes downloaded may be smaller if end of file is reached, or if the requested offset is too big. Specify -1 to download all the available and requested bytes.</param>
		/// <returns>The length, in bytes, of the message the method returned.</returns>
		/// <seealso cref="ImapClient.DownloadMessage(string,System.IO.Stream,long,int)">DownloadMessage Method (String, Stream, Int64, Int32)</seealso>
		/// <seealso cref="ImapClient.DownloadMessage(int,string,long,int)">DownloadMessage Method (Int32, String, Int64, Int32)</seealso>
		public long DownloadMessage(string uniqueId, string fileName, long remoteOffset, int length) {
			if (fileName == null) {
				throw new ArgumentNullException("fileName");
			}

			if (fileName.Length == 0) {
				throw new ArgumentException("Path cannot be empty.", "fileName");
			}

			if (remoteOffset < 0) {
				throw new ArgumentOutOfRangeException("remoteOffset", remoteOffset, "Argument is out of range of valid values.");
			}

			ImapMessageIdSet.CheckMessageSet(uniqueId);

			using (System.IO.Stream file = System.IO.File.Create(fileName)) {
				return DownloadMessage(uniqueId, file, remoteOffset, length);
			}
		}

		/// <overloads>
		/// <summary>
		/// Downloads message headers to a stream.
		/// </summary>
		/// </overloads>
		/// <summary>
		/// Downloads message headers to a stream.
		/// </summary>
		/// <param name="sequenceNumber">The sequence number of the message to download.</param>
		/// <param name="output">The stream to save the message headers to.</param>
		/// <returns>The length in bytes of the message headers downloaded.</returns>
		/// <seealso cref="ImapClient.DownloadMessageHeaders(string,System.IO.Stream)">DownloadMessageHeaders Method (String, Stream)</seealso>
		public long DownloadMessageHeaders(int sequenceNumber, System.IO.Stream output) {
			if (output == null) {
				throw new ArgumentNullException("output");
			}

			if (!output.CanWrite) {
				throw new System.IO.IOException("Stream is not writable.");
			}

			// Only header items are requested, so the body is not transferred.
			byte[] data = DownloadMessage(sequenceNumber, HeaderItems.AllMimeHeaders, -1, -1);

			output.Write(data, 0, data.Length);

			return data.Length;
		}

		/// <summary>
		/// Downloads message headers to a stream.
		/// </summary>
		/// <param name="uniqueId">The unique ID of the message to download.</param>
		/// <param name="output">The stream to save the message headers to.</param>
		/// <returns>The length in bytes of the message headers downloaded.</returns>
		/// <seealso cref="ImapClient.DownloadMessageHeaders(int,System.IO.Stream)">DownloadMessageHeaders Method (Int32, Stream)</seealso>
		public long DownloadMessageHeaders(string uniqueId, System.IO.Stream output) {
			if (output == null) {
				throw new ArgumentNullException("output");
			}

			if (!output.CanWrite) {
				throw new System.IO.IOException("Stream is not writable.");
			}

			byte[] data = DownloadMessage(uniqueId, HeaderItems.AllMimeHeaders, -1, -1);

			output.Write(data, 0, data.Length);

			return data.Length;
		}

		#endregion // DownloadMessage

		#region Message Dowloading methods

		/// <overloads>
		/// Downloads the specified message only with the specified message parts (e.g. TO, CC, FROM, BCC, REFERENCES, etc.).
		/// </overloads>
		/// <summary>
		/// Downloads the specified message only with the specified message parts (e.g. TO, CC, FROM, BCC, REFERENCES, etc.).
		/// </summary>
		/// <param name="sequenceNumber">The sequence number of the message.</param>
		/// <param name="parts">The message parts to download.</param>
		/// <returns>An <see cref="ImapMessage"/> object containing the information about the specified message.</returns>
		/// <seealso cref="ImapClient.DownloadMailMessage(int)">DownloadMailMessage Method (Int32)</seealso>
		/// <seealso cref="ImapClient.DownloadMailMessage(string)">DownloadMailMessage Method (String)</seealso>
		/// <seealso cref="ImapClient.DownloadMailMessage(string,EnvelopeParts)">DownloadMailMessage Method (String, EnvelopeParts)</seealso>
		public ImapMessage DownloadMailMessage(int sequenceNumber, EnvelopeParts parts)
		{
			return DownloadMailMessage(sequenceNumber, ToListOptions(parts));
		}

		/// <summary>
		/// Downloads the specified message only with the specified message parts (e.g. TO, CC, FROM, BCC, REFERENCES, etc.).
		/// </summary>
		/// <param name="sequenceNumber">The sequence number of the message.</param>
		/// <param name="fields">The fields to download.</param>
		/// <returns>An <see cref="ImapMessage"/> object containing the information about the specified message.</returns>
		/// <seealso cref="ImapClient.DownloadMailMessage(int)">DownloadMailMessage Method (Int32)</seealso>
		/// <seealso cref="ImapClient.DownloadMailMessage(string)">DownloadMailMessage Method (String)</seealso>
		/// <seealso cref="ImapClient.DownloadMailMessage(int,EnvelopeParts)">DownloadMailMessage Method (Int32, EnvelopeParts)</seealso>
		/// <seealso cref="ImapClient.DownloadMailMessage(string,EnvelopeParts)">DownloadMailMessage Method (String, EnvelopeParts)</seealso>
		[UltimateEntityAttribute]
		internal ImapMessage DownloadMailMessage(int sequenceNumber, ImapMessageListOption fields) {
			// A one-message set is listed and the entry found by its sequence number; null is
			// returned when the server sent nothing for it.
			ImapMessage message = IntProcessMessageList(ImapMessageIdSet.ConstructMessageSet(sequenceNumber),
				(int)fields, false, 0, -1).Find(sequenceNumber);
			if (message != null)
			{
				message.SetOptions(fields);
			}
            return message;
		}

		/// <summary>
		/// Downloads the specified message only with the specified message parts (e.g. TO, CC, FROM, BCC, REFERENCES, etc.).
		/// </summary>
		/// <param name="uniqueId">The unique ID of the message.</param>
		/// <param name="parts">The message parts to download.</param>
		/// <returns>An <see cref="ImapMessage"/> object containing the information about the specified message.</returns>
		/// <seealso cref="ImapClient.DownloadMailMessage(int)">DownloadMailMessage Method (Int32)</seealso>
		/// <seealso cref="ImapClient.DownloadMailMessage(int,EnvelopeParts)">DownloadMailMessage Method (Int32, EnvelopeParts)</seealso>
		/// <seealso cref="ImapClient.DownloadMailMessage(string)">DownloadMailMessage Method (String)</seealso>
		public ImapMessage DownloadMailMessage(string uniqueId, EnvelopeParts parts) {
			return DownloadMailMessage(uniqueId, ToListOptions(parts));
		}

		/// <summary>
		/// Downloads the specified message only with the specified message parts (e.g. TO, CC, FROM, BCC, REFERENCES, etc.).
		/// </summary>
		/// <param name="uniqueId">The unique ID of the message.</param>
		/// <param name="fields">The fields to download.</param>
		/// <returns>An <see cref="ImapMessage"/> object containing the information about the specified message.</returns>
		/// <seealso cref="ImapClient.DownloadMailMessage(int)">DownloadMailMessage Method (Int32)</seealso>
		/// <seealso cref="ImapClient.DownloadMailMessage(string)">DownloadMailMessage Method (String)</seealso>
		/// <seealso cref="ImapClient.DownloadMailMessage(int,EnvelopeParts)">DownloadMailMessage Method (Int32, EnvelopeParts)</seealso>
		[UltimateEntityAttribute]
		internal ImapMessage DownloadMailMessage(string uniqueId, ImapMessageListOption fields) {
			// The same lookup as the sequence number form, matched by unique ID.
			ImapMessage message = IntProcessMessageList(ImapMessageIdSet.ConstructMessageSet(uniqueId),
				(int)fields, false, 0, -1).Find(uniqueId);
			if (message != null)
			{
				message.SetOptions(fields);
			}
			return message;
		}
		#endregion

		#region List

		/// <summary>
		/// Downloads information about all messages.
		/// </summary>
		/// <returns>A <see cref="ImapMessageCollection"/> containing information about all messages in the selected mailbox.</returns>
		/// <seealso cref="ImapClient.ListMessages(EnvelopeParts)"/>
		public ImapMessageCollection ListMessages() {
			// Lists every message in the selected mailbox with all fields.
			return IntProcessMessageList(ImapMessageIdSet.InternalAllMessageSet, (int)ImapMessageListOption.All, true, 0, -1);
		}

		/// <summary>
		/// Downloads information about all messages only with the specified message parts (e.g. TO, CC, FROM, BCC, REFERENCES, etc.).
		/// </summary>
		/// <param name="parts">The message fields to download. Messages will contain only these fields.</param>
		/// <returns>A <see cref="ImapMessageCollection"/> containing information about all the messages in the selected mailbox.</returns>
		/// <seealso cref="ImapClient.ListMessages()"/>
		public ImapMessageCollection ListMessages(EnvelopeParts parts) {
			return ListMessages(ToListOptions(parts));
		}

		/// <summary>
		/// Downloads information about all messages only with the specified message parts (e.g. TO, CC, FROM, BCC, REFERENCES, etc.).
		/// </summary>
		/// <param name="fields">The fields to download. Messages will contain only these fields.</param>
		/// <returns>A <see cref="ImapMessageCollection"/> containing information about all the messages in the selected mailbox.</returns>
		/// <seealso cref="ImapClient.ListMessages()"/>
		[UltimateEntityAttribute]
		internal ImapMessageCollection ListMessages(ImapMessageListOption fields)
		{
			ImapMessageCollection messages = IntProcessMessageList(ImapMessageIdSet.InternalAllMessageSet, (int)fields, true, 0, -1);
			// The result is cut down to the requested fields after listing, so messages hold only
			// those fields.
			messages.ApplyFields(fields);
			return messages;
		}

		/// <summary>
		/// Downloads information about a set messages only with the Envelope fields.
		/// </summary>
		/// <param name="messageSet">Specifies a set of messages.</param>
		/// <returns>A <see cref="ImapMessageCollection"/> containing information about a particular set of messages in the selected mailbox.</returns>
		/// <seealso cref="ImapClient.ListMessages()"/>
        public ImapMessageCollection ListMessages(ImapMessageIdSet messageSet)
        {
			// All fields are fetched, but the result is cut down to the envelope fields.
			ImapMessageCollection messages = IntProcessMessageList(messageSet, (int)ImapMessageListOption.All, true, 0, -1);
			messages.ApplyFields(ImapMessageListOption.Envelope);
			return messages;
		}

		/// <summary>
		/// Downloads information about a set messages only with the specified message parts (e.g. TO, CC, FROM, BCC, REFERENCES, etc.).
		/// </summary>
		/// <param name="messageSet">Specifies a set of messages.</param>
		/// <param name="parts">The message fields to download. Messages will contain only these fields.</param>
		/// <returns>A <see cref="ImapMessageCollection"/> containing information about a particular set of messages in the selected mailbox.</returns>
		/// <seealso cref="ImapClient.ListMessages()"/>
        public ImapMessageCollection ListMessages(ImapMessageIdSet messageSet, EnvelopeParts parts)
        {
			return ListMessages(messageSet, ToListOptions(parts));
		}

		/// <summary>
		/// Downloads information about a set messages only with the specified message parts (e.g. TO, CC, FROM, BCC, REFERENCES, etc.).
		/// </summary>
		/// <param name="messageSet">Specifies a set of messages.</param>
		/// <param name="fields">The fields to download. Messages will contain only these fields.</param>
		/// <returns>A <see cref="ImapMessageCollection"/> containing information about a particular set of messages in the selected mailbox.</returns>
		/// <seealso cref="ImapClient.ListMessages()"/>
		[UltimateEntityAttribute]
		internal ImapMessageCollection ListMessages(ImapMessageIdSet messageSet, ImapMessageListOption fields)
        {
			ImapMessageCollection messages = IntProcessMessageList(messageSet, (int)fields, true, 0, -1);
			messages.ApplyFields(fields);
			return messages;
		}
		#endregion

		#region Static fields

		internal const string Name = "ImapClient";

		#endregion

        EventHandler<AsyncMethodCompletedEventArgs> _completedHandler01;
        EventHandler<AsyncMethodCompletedEventArgs> _completedHandler02;
        EventHandler<AsyncMethodCompletedEventArgs> _completedHandler03;
        EventHandler<AsyncMethodCompletedEventArgs> _completedHandler04;
        EventHandler<AsyncMethodCompletedEventArgs> _completedHandler05;
        EventHandler<AsyncMethodCompletedEventArgs> _completedHandler06;
        EventHandler<AsyncMethodCompletedEventArgs> _completedHandler07;
        EventHandler<AsyncMethodCompletedEventArgs> _completedHandler08;
        EventHandler<AsyncMethodCompletedEventArgs> _completedHandler09;
        EventHandler<AsyncMethodCompletedEventArgs> _completedHandler10;
        EventHandler<AsyncMethodCompletedEventArgs> _completedHandler11;
        EventHandler<AsyncMethodCompletedEventArgs> _completedHandler12;
        EventHandler<AsyncMethodCompletedEventArgs> _completedHandler13;
        EventHandler<AsyncMethodCompletedEventArgs> _completedHandler14;
        EventHandler<AsyncMethodCompletedEventArgs> _completedHandler15;
        EventHandler<AsyncMethodCompletedEventArgs> _completedHandler16;
        EventHandler<AsyncMethodCompletedEventArgs> _completedHandler17;
        EventHandler<AsyncMethodCompletedEventArgs> _completedHandler18;
        EventHandler<AsyncMethodCompletedEventArgs> _completedHandler19;
        EventHandler<AsyncMethodCompletedEventArgs> _completedHandler20;
        EventHandler<AsyncMethodCompletedEventArgs> _completedHandler21;
        EventHandler<AsyncMethodCompletedEventArgs> _completedHandler22;
        EventHandler<AsyncMethodCompletedEventArgs> _completedHandler23;
        EventHandler<AsyncMethodCompletedEventArgs> _completedHandler24;
        EventHandler<AsyncMethodCompletedEventArgs> _completedHandler25;
        EventHandler<AsyncMethodCompletedEventArgs> _completedHandler26;


        CommandResponseEventHandler _commandResponse;
        ImapUpdateEventHandler _notificationReceived;
        MailClientStateChangedEventHandler _stateChanged;
        ImapProgressEventHandler _progress;
        ImapListProcessingEventHandler _listProcessing;
        NorraTix.Security.CertificateReceivedEventHandler _certificateReceived;
        NorraTix.Security.CertificateRequiredEventHandler _certificateRequired;

        private System.ComponentModel.ISynchronizeInvoke _synchronizingObject;
        private bool _acceptInvalidMime;
        private bool _dontSetSeenFlagWhenGettingMessages;
    }
}
