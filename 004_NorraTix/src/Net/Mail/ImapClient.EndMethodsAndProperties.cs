using System;
using System.Net;
using System.Text;
using System.Threading;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Security.Cryptography.X509Certificates;
using System.Net.Sockets;
using NorraTix.Security;

namespace NorraTix.Net.Mail
{
	/// <summary>Provides members for connecting to an IMAP4 server, searching, downloading, and uploading e-mail messages.
	/// In addition to managing e-mail messages, it also allows you to manage IMAP folders easily.</summary>
	public partial class ImapClient : Component
	{
		private static readonly char[] CharFolder = new char[] { '*', '%' };

		#region Async operations

		/// <summary>Ends an asynchronous call to the Connect method.</summary>
		/// <param name="asyncResult">The IAsyncResult returned for the Connect method.</param>
		/// <returns>Returns a System.String value specifying the IMAP server welcome message.</returns>
		/// <exception cref="ArgumentNullException">The provided parameter 'asyncResult' cannot be null.</exception>
		/// <exception cref="ObjectDisposedException"><see cref="ImapClient"/> object has been disposed of.</exception>
		/// <exception cref="SocketException">Failed to make a connection, send, or receive operation to the IMAP server.</exception>
		/// <exception cref="NorraTix.Net.Mail.ImapException">The IMAP server returned an error.</exception>
		public string EndConnect(IAsyncResult asyncResult)
		{
			return (string)EndAsync(asyncResult, ImapClientMethodList.Connect);
		}

		/// <summary>Ends an asynchronous call to the CopyMessage method.</summary>
		/// <param name="asyncResult">The IAsyncResult returned for the CopyMessage method.</param>
		/// <exception cref="ArgumentNullException">The provided parameter 'asyncResult' cannot be null.</exception>
		/// <exception cref="ObjectDisposedException"><see cref="ImapClient"/> object has been disposed of.</exception>
		/// <exception cref="SocketException">Failed to make a connection, send, or receive operation to the IMAP server.</exception>
		/// <exception cref="NorraTix.Net.Mail.ImapException">The IMAP server returned an error.</exception>
		public void EndCopyMessage(IAsyncResult asyncResult)
		{
			EndAsync(asyncResult, ImapClientMethodList.CopyMessage);
		}

		/// <summary>Ends an asynchronous call to the CreateMailbox method.</summary>
		/// <param name="asyncResult">The IAsyncResult returned for the CreateMailbox method.</param>
		/// <exception cref="ArgumentNullException">The provided parameter 'asyncResult' cannot be null.</exception>
		/// <exception cref="ObjectDisposedException"><see cref="ImapClient"/> object has been disposed of.</exception>
		/// <exception cref="SocketException">Failed to make a connection, send, or receive operation to the IMAP server.</exception>
		/// <exception cref="NorraTix.Net.Mail.ImapException">The IMAP server returned an error.</exception>
		public void EndCreateMailbox(IAsyncResult asyncResult)
		{
			this.EndAsync(asyncResult, ImapClientMethodList.CreateFolder);
		}

		/// <summary>Ends an asynchronous call to the DeleteMailbox method.</summary>
		/// <param name="asyncResult">The IAsyncResult returned for the DeleteMailbox method.</param>
		/// <exception cref="ArgumentNullException">The provided parameter 'asyncResult' cannot be null.</exception>
		/// <exception cref="ObjectDisposedException"><see cref="ImapClient"/> object has been disposed of.</exception>
		/// <exception cref="SocketException">Failed to make a connection, send, or receive operation to the IMAP server.</exception>
		/// <exception cref="NorraTix.Net.Mail.ImapException">The IMAP server returned an error.</exception>
		public void EndDeleteMailbox(IAsyncResult asyncResult)
		{
			EndAsync(asyncResult, ImapClientMethodList.DeleteFolder);
		}

		/// <summary>Ends an asynchronous call to the DeleteMessage method.</summary>
		/// <param name="asyncResult">The IAsyncResult returned for the DeleteMessage method.</param>
		/// <exception cref="ArgumentNullException">The provided parameter 'asyncResult' cannot be null.</exception>
		/// <exception cref="ObjectDisposedException"><see cref="ImapClient"/> object has been disposed of.</exception>
		/// <exception cref="SocketException">Failed to make a connection, send, or receive operation to the IMAP server.</exception>
		/// <exception cref="NorraTix.Net.Mail.ImapException">The IMAP server returned an error.</exception>
		public void EndDeleteMessage(IAsyncResult asyncResult)
		{
			EndAsync(asyncResult, ImapClientMethodList.DeleteMessage);
		}

		/// <summary>Ends an asynchronous call to the Disconnect method.</summary>
		/// <param name="asyncResult">The IAsyncResult returned for the Disconnect method.</param>
		/// <exception cref="ArgumentNullException">The provided parameter 'asyncResult' cannot be null.</exception>
		/// <exception cref="ObjectDisposedException"><see cref="ImapClient"/> object has been disposed of.</exception>
		/// <exception cref="SocketException">Failed to make a connection, send, or receive operation to the IMAP server.</exception>
		/// <exception cref="NorraTix.Net.Mail.ImapException">The IMAP server returned an error.</exception>
		public string EndDisconnect(IAsyncResult asyncResult)
		{
			return (string)EndAsync(asyncResult, ImapClientMethodList.Disconnect);
		}

		/// <summary>Ends an asynchronous call to the MailboxExists method.</summary>
		/// <param name="asyncResult">The IAsyncResult returned for the MailboxExists method.</param>
		/// <returns>Returns true if a mailbox exists; otherwise false.</returns>
		/// <exception cref="ArgumentNullException">The provided parameter 'asyncResult' cannot be null.</exception>
		/// <exception cref="ObjectDisposedException"><see cref="ImapClient"/> object has been disposed of.</exception>
		/// <exception cref="SocketException">Failed to make a connection, send, or receive operation to the IMAP server.</exception>
		/// <exception cref="NorraTix.Net.Mail.ImapException">The IMAP server returned an error.</exception>
		public bool EndMailboxExists(IAsyncResult asyncResult)
		{
			return (bool)EndAsync(asyncResult, ImapClientMethodList.MailboxExists);
		}

		/// <summary>Ends an asynchronous call to the GetMailboxInfo method.</summary>
		/// <param name="asyncResult">The IAsyncResult returned for the GetMailboxInfo method.</param>
		/// <returns>Returns Mailbox object containing detailed mailbox information.</returns>
		/// <exception cref="ArgumentNullException">The provided parameter 'asyncResult' cannot be null.</exception>
		/// <exception cref="ObjectDisposedException"><see cref="ImapClient"/> object has been disposed of.</exception>
		/// <exception cref="SocketException">Failed to make a connection, send, or receive operation to the IMAP server.</exception>
		/// <exception cref="NorraTix.Net.Mail.ImapException">The IMAP server returned an error.</exception>
		public Mailbox EndGetMailboxInfo(IAsyncResult asyncResult)
		{
			return (Mailbox)EndAsync(asyncResult, ImapClientMethodList.GetFolderInfo);
		}

		/// <summary>Ends an asynchronous call to the ListMailboxes method.</summary>
		/// <param name="asyncResult">The IAsyncResult returned for the ListMailboxes method.</param>
		/// <returns>A MailboxCollection object containing a list of mailboxes parsed from the IMAP server's response.</returns>
		/// <exception cref="ArgumentNullException">The provided parameter 'asyncResult' cannot be null.</exception>
		/// <exception cref="ObjectDisposedException"><see cref="ImapClient"/> object has been disposed of.</exception>
		/// <exception cref="SocketException">Failed to make a connection, send, or receive operation to the IMAP server.</exception>
		/// <exception cref="NorraTix.Net.Mail.ImapException">The IMAP server returned an error.</exception>
		public MailboxCollection EndListMailboxes(IAsyncResult asyncResult)
		{
			return (MailboxCollection)EndAsync(asyncResult, ImapClientMethodList.ListMailboxes);
		}

		/// <summary>Ends an asynchronous call to the DownloadMailMessage method.</summary>
		/// <param name="asyncResult">The IAsyncResult returned for the DownloadMailMessage method.</param>
		/// <returns>A MailMessage object.</returns>
		/// <exception cref="ArgumentNullException">The provided parameter 'asyncResult' cannot be null.</exception>
		/// <exception cref="ObjectDisposedException"><see cref="ImapClient"/> object has been disposed of.</exception>
		/// <exception cref="SocketException">Failed to make a connection, send, or receive operation to the IMAP server.</exception>
		/// <exception cref="NorraTix.Net.Mail.ImapException">The IMAP server returned an error.</exception>
		/// <exception cref="InvalidOperationException">The client is not selected to a mailbox, or does not provide the current mailbox argument.</exception>
		public MailMessage EndDownloadMailMessage(IAsyncResult asyncResult)
		{
			return (MailMessage)EndAsync(asyncResult, ImapClientMethodList.GetMailMessage);
		}

		/// <summary>Ends an asynchronous call to the DownloadMessage method.</summary>
		/// <param name="asyncResult">The IAsyncResult returned for the DownloadMessage method.</param>
		/// <returns>Returns a long specifying the size of the message that was downloaded.</returns>
		/// <exception cref="InvalidOperationException">Specified stream doesn't have writing permission.</exception>
		/// <exception cref="ObjectDisposedException">The current <see cref="ImapClient"/> instance is closed. This exception is thrown only in async calls.</exception>
		/// <exception cref="SocketException">Failed to make a connection, send, or receive operation to the IMAP server.</exception>
		/// <exception cref="NorraTix.Net.Mail.ImapException">The IMAP server returned an error.</exception>
		/// <exception cref="ArgumentNullException">The parameter <paramref name="asyncResult"/> is null.</exception>
		/// <exception cref="ArgumentException"><paramref name="asyncResult"/> is not an IAsyncResult generated by this object.</exception>
		public long EndDownloadMessage(IAsyncResult asyncResult)
		{
			return (long)EndAsync(asyncResult, ImapClientMethodList.GetMessage0);
		}

		/// <summary>Ends an asynchronous call to the DownloadMessageHeaders method.</summary>
		/// <param name="asyncResult">The IAsyncResult returned for the DownloadMessageHeaders method.</param>
		/// <returns>Returns a long specifying the size of the headers that was downloaded.</returns>
		/// <exception cref="ArgumentNullException">The provided parameter 'asyncResult' cannot be null.</exception>
		/// <exception cref="ObjectDisposedException"><see cref="ImapClient"/> object has been disposed of.</exception>
		/// <exception cref="SocketException">Failed to make a connection, send, or receive operation to the IMAP server.</exception>
		/// <exception cref="NorraTix.Net.Mail.ImapException">The IMAP server returned an error.</exception>
		public long EndDownloadMessageHeaders(IAsyncResult asyncResult)
		{
			return (long)EndAsync(asyncResult, ImapClientMethodList.DownloadMessageHeaders);
		}

		/// <summary>Ends an asynchronous call to the ListMessages method.</summary>
		/// <param name="asyncResult">The IAsyncResult returned for the ListMessages method.</param>
		/// <returns>A ImapMessageCollection object containing a list of messages returned by the IMAP server.</returns>
		/// <exception cref="ArgumentNullException">The provided parameter 'asyncResult' cannot be null.</exception>
		/// <exception cref="ObjectDisposedException"><see cref="ImapClient"/> object has been disposed of.</exception>
		/// <exception cref="SocketException">Failed to make a connection, send, or receive operation to the IMAP server.</exception>
		/// <exception cref="NorraTix.Net.Mail.ImapException">The IMAP server returned an error.</exception>
		public ImapMessageCollection EndListMessages(IAsyncResult asyncResult)
		{
			return (ImapMessageCollection)EndAsync(asyncResult, ImapClientMethodList.GetMessageList);
		}

		/// <summary>Ends an asynchronous call to the Authenticate method.</summary>
		/// <param name="asyncResult">The IAsyncResult returned for the Authenticate method.</param>
		/// <exception cref="ArgumentNullException">The provided parameter 'asyncResult' cannot be null.</exception>
		/// <exception cref="ObjectDisposedException"><see cref="ImapClient"/> object has been disposed of.</exception>
		/// <exception cref="SocketException">Failed to make a connection, send, or receive operation to the IMAP server.</exception>
		/// <exception cref="NorraTix.Net.Mail.ImapException">The IMAP server returned an error.</exception>
		public void EndAuthenticate(IAsyncResult asyncResult)
		{
			EndAsync(asyncResult, ImapClientMethodList.Login);
		}

		/// <summary>Ends an asynchronous call to the Purge method.</summary>
		/// <param name="asyncResult">The IAsyncResult returned for the Purge method.</param>
		/// <exception cref="ArgumentNullException">The provided parameter 'asyncResult' cannot be null.</exception>
		/// <exception cref="ObjectDisposedException"><see cref="ImapClient"/> object has been disposed of.</exception>
		/// <exception cref="SocketException">Failed to make a connection, send, or receive operation to the IMAP server.</exception>
		/// <exception cref="NorraTix.Net.Mail.ImapException">The IMAP server returned an error.</exception>
		/// <exception cref="InvalidOperationException">This operation can only be performed while in the Selected state.</exception>
		public void EndPurge(IAsyncResult asyncResult)
		{
			EndAsync(asyncResult, ImapClientMethodList.Purge);
		}

		/// <summary>Ends an asynchronous call to the ReadResponse method.</summary>
		/// <param name="asyncResult">The IAsyncResult returned for the ReadResponse method.</param>
		/// <exception cref="ArgumentNullException">The provided parameter 'asyncResult' cannot be null.</exception>
		/// <exception cref="System.InvalidOperationException">Operation is not valid due to the current state of the object.</exception>
		public ImapResponse EndReadResponse(IAsyncResult asyncResult)
		{
			return (ImapResponse)EndAsync(asyncResult, ImapClientMethodList.ReadResponse);
		}

		/// <summary>Ends an asynchronous call to the RenameMailbox method.</summary>
		/// <param name="asyncResult">The IAsyncResult returned for the RenameMailbox method.</param>
		/// <exception cref="ArgumentNullException">The provided parameter 'asyncResult' cannot be null.</exception>
		/// <exception cref="ObjectDisposedException"><see cref="ImapClient"/> object has been disposed of.</exception>
		/// <exception cref="SocketException">Failed to make a connection, send, or receive operation to the IMAP server.</exception>
		/// <exception cref="NorraTix.Net.Mail.ImapException">The IMAP server returned an error.</exception>
		public void EndRenameMailbox(IAsyncResult asyncResult)
		{
			EndAsync(asyncResult, ImapClientMethodList.RenameFolder);
		}

		/// <summary>Ends an asynchronous call to the Select method.</summary>
		/// <param name="asyncResult">The IAsyncResult returned for the Select method.</param>
		/// <exception cref="ArgumentNullException">The provided parameter 'asyncResult' cannot be null.</exception>
		/// <exception cref="ObjectDisposedException"><see cref="ImapClient"/> object has been disposed of.</exception>
		/// <exception cref="SocketException">Failed to make a connection, send, or receive operation to the IMAP server.</exception>
		/// <exception cref="NorraTix.Net.Mail.ImapException">The IMAP server returned an error.</exception>
		public void EndSelect(IAsyncResult asyncResult)
		{
			EndAsync(asyncResult, ImapClientMethodList.Select);
		}

		/// <summary>Ends an asynchronous call to the SendCommand method.</summary>
		/// <param name="asyncResult">The IAsyncResult returned for the SendCommand method.</param>
		/// <exception cref="ArgumentNullException">The provided parameter 'asyncResult' cannot be null.</exception>
		/// <exception cref="ObjectDisposedException"><see cref="ImapClient"/> object has been disposed of.</exception>
		/// <exception cref="SocketException">Failed to make a connection, send, or receive operation to the IMAP server.</exception>
		/// <exception cref="NorraTix.Net.Mail.ImapException">The IMAP server returned an error.</exception>
		public void EndSendCommand(IAsyncResult asyncResult)
		{
			EndAsync(asyncResult, ImapClientMethodList.SendCommand);
		}

		/// <summary>Ends an asynchronous call to the Flag method.</summary>
		/// <param name="asyncResult">The IAsyncResult returned for the Flag method.</param>
		/// <exception cref="ArgumentNullException">The provided parameter 'asyncResult' cannot be null.</exception>
		/// <exception cref="ObjectDisposedException"><see cref="ImapClient"/> object has been disposed of.</exception>
		/// <exception cref="SocketException">Failed to make a connection, send, or receive operation to the IMAP server.</exception>
		/// <exception cref="NorraTix.Net.Mail.ImapException">The IMAP server returned an error.</exception>
		public void EndFlag(IAsyncResult asyncResult)
		{
			EndAsync(asyncResult, ImapClientMethodList.Flag);
		}

		/// <summary>Ends an asynchronous call to the UploadMessage method.</summary>
		/// <param name="asyncResult">The IAsyncResult returned for the UploadMessage method.</param>
		/// <returns>Returns a System.String value specifying a unique identifier generated by the server.</returns>
		/// <exception cref="ArgumentNullException">The provided parameter 'asyncResult' cannot be null.</exception>
		/// <exception cref="ObjectDisposedException"><see cref="ImapClient"/> object has been disposed of.</exception>
		/// <exception cref="SocketException">Failed to make a connection, send, or receive operation to the IMAP server.</exception>
		/// <exception cref="NorraTix.Net.Mail.ImapException">The IMAP server returned an error.</exception>
		public string EndUploadMessage(IAsyncResult asyncResult)
		{
			return (string)this.EndAsync(asyncResult, ImapClientMethodList.UploadMessage1);
		}

		/// <summary>Ends an asynchronous call to the Subscribe method.</summary>
		/// <param name="asyncResult">The IAsyncResult returned for the Subscribe method.</param>
		/// <exception cref="ArgumentNullException">The provided parameter 'asyncResult' cannot be null.</exception>
		/// <exception cref="ObjectDisposedException"><see cref="ImapClient"/> object has been disposed of.</exception>
		/// <exception cref="SocketException">Failed to make a connection, send, or receive operation to the IMAP server.</exception>
		/// <exception cref="NorraTix.Net.Mail.ImapException">The IMAP server returned an error.</exception>
		public void EndSubscribe(IAsyncResult asyncResult)
		{
			EndAsync(asyncResult, ImapClientMethodList.Subscribe);
		}

		/// <summary>Ends an asynchronous call to the UndeleteMessage method.</summary>
		/// <param name="asyncResult">The IAsyncResult returned for the UndeleteMessage method.</param>
		/// <exception cref="ArgumentNullException">The provided parameter 'asyncResult' cannot be null.</exception>
		/// <exception cref="ObjectDisposedException"><see cref="ImapClient"/> object has been disposed of.</exception>
		/// <exception cref="SocketException">Failed to make a connection, send, or receive operation to the IMAP server.</exception>
		/// <exception cref="NorraTix.Net.Mail.ImapException">The IMAP server returned an error.</exception>
		public void EndUndeleteMessage(IAsyncResult asyncResult)
		{
			EndAsync(asyncResult, ImapClientMethodList.UndeleteMessage);
		}

		/// <summary>Ends an asynchronous call to the Deselect method.</summary>
		/// <param name="asyncResult">The IAsyncResult returned for the Deselect method.</param>
		/// <exception cref="ArgumentNullException">The provided parameter 'asyncResult' cannot be null.</exception>
		/// <exception cref="ObjectDisposedException"><see cref="ImapClient"/> object has been disposed of.</exception>
		/// <exception cref="SocketException">Failed to make a connection, send, or receive operation to the IMAP server.</exception>
		/// <exception cref="NorraTix.Net.Mail.ImapException">The IMAP server returned an error.</exception>
		public void EndDeselect(IAsyncResult asyncResult)
		{
			EndAsync(asyncResult, ImapClientMethodList.UnselectFolder);
		}

		/// <summary>Ends an asynchronous call to the Unsubscribe method.</summary>
		/// <param name="asyncResult">The IAsyncResult returned for the Unsubscribe method.</param>
		/// <exception cref="ArgumentNullException">The provided parameter 'asyncResult' cannot be null.</exception>
		/// <exception cref="ObjectDisposedException"><see cref="ImapClient"/> object has been disposed of.</exception>
		/// <exception cref="SocketException">Failed to make a connection, send, or receive operation to the IMAP server.</exception>
		/// <exception cref="NorraTix.Net.Mail.ImapException">The IMAP server returned an error.</exception>
		public void EndUnsubscribe(IAsyncResult asyncResult)
		{
			EndAsync(asyncResult, ImapClientMethodList.Unsubscribe);
		}
		#endregion

		#region Event routers

		/// <summary>Occurs when a command has been sent to the server.</summary>
		[Description("Occurs when a command has been sent to the server.")]
		public event CommandResponseEventHandler CommandResponse
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			add { _commandResponse += value; }
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove { _commandResponse -= value; }
		}
		/// <summary>Occurs when a notification message is received.</summary>
		[Description("Occurs when a notification message is received.")]
		public event ImapUpdateEventHandler Update
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			add { _notificationReceived += value; }
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove { _notificationReceived -= value; }
		}
		/// <summary>Occurs when the state of the ImapClient object is changed.</summary>
		[Description("Occurs when the state of the ImapClient object is changed.")]
		public event MailClientStateChangedEventHandler StateChanged
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			add { _stateChanged += value; }
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove { _stateChanged -= value; }
		}
		/// <summary>Raises the CommandResponse event.</summary>
		/// <param name="e">A CommandResponseEventArgs that contains the event data.</param>
		protected virtual void OnCommandResponse(CommandResponseEventArgs e)
		{
			if(this._commandResponse != null)
				this._commandResponse(this, e);
		}
		/// <summary>Raises the StateChanged event.</summary>
		/// <param name="e">A MailClientStateChangedEventArgs that contains the event data.</param>
		protected virtual void OnStateChanged(MailClientStateChangedEventArgs e)
		{
			if(_stateChanged != null)
				_stateChanged(this, e);
		}
		/// <summary>Occurs when a block of data is sent or received.</summary>
		[Description("Occurs when a block of data is sent or received.")]
		public event ImapProgressEventHandler Progress
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			add { _progress += value; }
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove { _progress -= value; }
		}
		/// <summary>Raises the Progress event.</summary>
		/// <param name="e">A ImapProgressEventArgs that contains the event data.</param>
		protected virtual void OnProgress(ImapProgressEventArgs e)
		{
			if(_progress != null)
				_progress(this, e);
		}
		/// <summary>Occurs when a response line from the IMAP server is processed.</summary>
		[Description("Occurs when a response line from the IMAP server is processed.")]
		public event ImapListProcessingEventHandler ListProcessing
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			add { _listProcessing += value; }
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove { _listProcessing -= value; }
		}
		/// <summary>Raises the ListProcessing event.</summary>
		/// <param name="e">A ImapListProcessingEventArgs that contains the event data.</param>
		protected virtual void OnListProcessing(ImapListProcessingEventArgs e)
		{
			if(_listProcessing != null)
				_listProcessing(this, e);
		}

		/// <summary>Occurs when an IMAP server's certificate was received and verified.</summary>
		[Description("Occurs when an IMAP server's certificate was received and verified.")]
		public event CertificateReceivedEventHandler CertificateReceived
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			add { _certificateReceived += value; }
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove { _certificateReceived -= value; }
		}
		/// <summary>Raised when an IMAP server's certificate was received and verified.</summary>
		/// <param name="e">A CertificateReceivedEventArgs that contains the event data.</param>
		protected virtual void OnCertificateReceived(object sender, CertificateReceivedEventArgs e)
		{
			if(_certificateReceived != null)
				_certificateReceived(this, e);
		}

		/// <summary>Occurs when a client certificate is required by the IMAP server, or the one provided was not accepted.</summary>
		[Description("Occurs when a client certificate is required by the IMAP server, or the one provided was not accepted.")]
		public event CertificateRequiredEventHandler CertificateRequired
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			add { _certificateRequired += value; }
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove { _certificateRequired -= value; }
		}
		/// <summary>Raised when a client certificate is required by the IMAP server, or the one provided was not accepted.</summary>
		/// <param name="e">A CertificateRequiredEventArgs that contains the event data.</param>
		protected virtual void OnCertificateRequired(object sender, CertificateRequiredEventArgs e)
		{
			if(_certificateRequired != null)
				_certificateRequired(this, e);
		}
		#endregion

		#region Public Properties

		/// <summary>Specifies the object used to marshal event-handler calls when they are rised.</summary>
		[DefaultValue(null)]
		[Description("Specifies the object used to marshal event-handler calls when they are rised.")]
		[Category("Behavior")]
		public ISynchronizeInvoke SynchronizingObject
		{
			get
			{
				if(this._synchronizingObject == null && this.DesignMode)
				{
					System.ComponentModel.Design.IDesignerHost designer = (System.ComponentModel.Design.IDesignerHost)GetService(typeof(System.ComponentModel.Design.IDesignerHost));
					if(designer != null)
					{
						object rootComponent = designer.RootComponent;
						if(rootComponent != null && rootComponent is ISynchronizeInvoke)
							this._synchronizingObject = (ISynchronizeInvoke)rootComponent;
					}
				}
				return this._synchronizingObject;
			}
			set { this._synchronizingObject = value; }
		}

		/// <summary>Gets the mailbox that has been selected.</summary>
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden), Browsable(false)]
		public Mailbox WorkingMailbox
		{
			get
			{
				lock(_objSync)
				{
					CheckConnected();
					return this._workingMailbox;
				}
			}
		}
		/// <summary>Gets or sets the encoding used to convert the body of e-mail messages.</summary>
		[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public Encoding Encoding
		{
			get { return this._selectedEncoding; }
			set
			{
				if(value == null)
					throw new ArgumentNullException("value");

				AsyncBeginLck();
				this._selectedEncoding = value;
				AsyncEndLck();
			}
		}
		internal int Id
		{
			get { return this._id; }
		}
		/// <summary>Returns true if the connection is secured.</summary>
		[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public bool Secured
		{
			get
			{
				lock(this._objSync)
				{
					this.CheckConnected();
					return this._connectionSecured;
				}
			}
		}
		/// <summary>Gets the local endpoint of the outgoing connection.</summary>
		[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public EndPoint LocalEndPoint
		{
			get
			{
				lock(this._objSync)
				{
					this.CheckConnected();
					return this._ptrSocket.LocalEndPoint;
				}
			}
		}
		/// <summary>Gets or sets the proxy settings to use.</summary>
		[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public WebProxyEx Proxy
		{
			get
			{
				lock(this._objSync)
				{
					if(this._networkFactory == null)
						this._networkFactory = new WebProxyEx();

					return this._networkFactory as WebProxyEx;
				}
			}
			set
			{
				if(value == null)
					throw new ArgumentNullException("value");

				this.AsyncBeginLck();
				this._networkFactory = value;
				this.AsyncEndLck();
			}
		}
		/// <summary>Gets the remote IP endpoint as an System.Net.EndPoint.</summary>
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden), Browsable(false)]
		public EndPoint RemoteEndPoint
		{
			get
			{
				lock(this._objSync)
				{
					this.CheckConnected();
					return this._ptrSocket.RemoteEndPoint;
				}
			}
		}
		/// <summary>Gets the current state of the IMAP client.</summary>
		[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public MailClientState State
		{
			get { return this._imapState; }
		}
		/// <summary>Specifies the length of time in milliseconds before the operation times out.</summary>
		[DefaultValue(60000)]
		[Description("Specifies the length of time before the operation times out.")]
		[Category("Behavior")]
		public int Timeout
		{
			get { return this._operationTimeout; }
			set
			{
				if (value < -1)
					throw new ArgumentOutOfRangeException("value", value, "Timeout is out of range of valid values.");
				else if (value < 1)
					value = -1;
				else if (value < 1000)
					value = 1000;

				this.AsyncBeginLck();
				this._operationTimeout = value;
				this.AsyncEndLck();
			}
		}
		/// <summary>Indicates whether this system is locked.</summary>
		[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public bool Locked
		{
			get { return this._asyncLocked; }
		}
		/// <summary>Indicates whether the ImapClient object is connected to the IMAP server or not.</summary>
		[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public bool IsConnected
		{
			get
			{
				if(this._imapState == MailClientState.Disposed)
					throw new System.ObjectDisposedException(Name);

				if(!this._isConnected)
					return false;

				SocketException exception = InternalCheckState();
				if(exception == null)
					return true;

				return false;
			}
		}

		/// <summary>Indicates wherher to accept invalid/unparsable MIME messages.</summary>
		[DefaultValue(false)]
		[Description("Indicates wherher to accept invalid/unparsable MIME messages.")]
		[Category("Behavior")]
		public bool AcceptInvalidMime
		{
			get { return this._acceptInvalidMime; }
			set { this._acceptInvalidMime = value; }
		}

		/// <summary>Indicates whether to use BODY.PEEK instead of BODY when downloading messages with DownloadMailMessage or DownloadMessage method. 
		/// The Seen flag will not be set if this property is set to true when downloading messages.</summary>
		[Category("Behavior")]
		[Description("Indicates whether to use BODY.PEEK instead of BODY when downloading messages with DownloadMailMessage or DownloadMessage method. The Seen flag will not be set if this property is set to true when downloading messages.")]
		[DefaultValue(false)]
		public bool DontSetSeenFlagAfterDownload
		{
			get { return this._dontSetSeenFlagWhenGettingMessages; }
			set { this._dontSetSeenFlagWhenGettingMessages = value; }
		}

		private static ImapMessageListOption ToListOptions(EnvelopeParts parts)
		{
			ImapMessageListOption options = (ImapMessageListOption)0;
			if((parts & EnvelopeParts.Flags) != 0) options |= ImapMessageListOption.Flags;
			if((parts & EnvelopeParts.DateReceived) != 0) options |= ImapMessageListOption.ReceivedDate;
			if((parts & EnvelopeParts.Size) != 0) options |= ImapMessageListOption.Length;
			if((parts & EnvelopeParts.Envelope) != 0) options |= ImapMessageListOption.Envelope;
			if((parts & EnvelopeParts.BodyStructure) != 0) options |= ImapMessageListOption.AttachmentInfo;
			if((parts & EnvelopeParts.UniqueId) != 0) options |= ImapMessageListOption.MessageId;
			if((parts & EnvelopeParts.SequenceNumber) != 0) options |= ImapMessageListOption.SequenceNumber;
			if((parts & EnvelopeParts.FullHeaders) != 0) options |= ImapMessageListOption.FullHeaders;
			if((parts & EnvelopeParts.Body) != 0) options |= ImapMessageListOption.Body;

			return options;
		}
		#endregion
	}
}
