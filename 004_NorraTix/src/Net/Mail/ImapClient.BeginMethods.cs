/*
 * Exposes the client's operations through the Begin/End asynchronous pattern. Each full Begin
 * overload packs its arguments into an object array and passes them to BeginAsync with one
 * ImapClientMethodList entry. The shorter overloads pass the matching OnXxxCompleted method as the
 * callback, so the XxxCompleted event fires when the operation finishes. EndAsync checks the
 * IAsyncResult, waits through AsyncResultEx.Finish, clears the client's pending-operation state
 * under _objSync, and rethrows any captured exception as an ImapException. Completion events are
 * raised on the calling thread unless _synchronizingObject is set, in which case the call is
 * marshalled through it.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace NorraTix.Net.Mail
{
	// The completion events, their default callbacks, EndAsync and the Begin methods whose End
	// partners are in ImapClient.5.cs and ImapClient_async.cs.
	partial class ImapClient
	{
		// Field selectors of DownloadMessage(…, int fields, …): the whole message, or its header block.
		internal static class HeaderItems
		{
			/// <summary>
			/// Both selectors are single bits (bit 28 and bit 29), so they can be combined with OR
			/// in one fields value and tested apart.
			/// </summary>
			internal const int AllMime = 0x10000000;
			/// <summary>
			/// This bit is distinct from AllMime; a fields value may carry either bit, both, or
			/// neither.
			/// </summary>
			internal const int AllMimeHeaders = 0x20000000;
		}

		/// <summary>
		/// Ends any Begin call from this class. It returns the operation's return value: a boxed
		/// value for value types, or null when the invoked method returns void.
		/// </summary>
		object EndAsync(IAsyncResult asyncResult, MethodInfo method)
		{
			AsyncResultEx ar = asyncResult as AsyncResultEx;
			// The result is rejected in three cases: it is not an AsyncResultEx, method is null,
			// or an operation is registered in _objAsync and this result is a different one. When
			// _objAsync is null, any AsyncResultEx passes this test, and Finish then checks the
			// owner and the method name.
			if (ar == null || method == null || (_objAsync != null && ar != _objAsync))
			{
				// The message takes the End method name from method.Name. With a null method the
				// placeholder becomes empty.
				throw new ArgumentException(string.Format(CultureInfo.InvariantCulture, "The IAsyncResult object supplied to End{0} was not returned from the corresponding Begin{0} method on this class.", method == null ? null : method.Name), "asyncResult");
			}

			// Finish blocks until the worker has set its wait handle. If the owner or method name
			// differs from the started call, Finish throws an ArgumentException before the state
			// below is cleared, so the pending operation stays registered.
			object res = ar.Finish(this, method);

			// Clearing these three fields under _objSync releases the client for the next Begin
			// call. This happens only after the worker has finished, so a new operation cannot
			// overlap the one just ended.
			lock (_objSync)
			{
				_objAsync = null;
				_asyncLocked = false;
				_isAborting = false;
			}

			// The worker stores a thrown exception as the result value instead of letting it
			// escape. This check turns that captured exception back into a throw on the thread
			// that calls End.
			Exception exceptRet = res as Exception;
			if (exceptRet != null)
			{
				ImapException exCast = exceptRet as ImapException;
				if (exCast != null)
				{
					// An ImapException from the operation is rethrown as a new ImapException built
					// from it. The exception object thrown here is therefore never the exact
					// instance captured on the worker thread.
					throw new ImapException(exCast);
				}

				// Any other exception is wrapped with status AsyncCallError and kept as the inner
				// exception. Example: Invoke rejects a boxed argument of the wrong type with an
				// ArgumentException, and that ArgumentException surfaces here as the inner
				// exception.
				throw new ImapException("Asynchronous call exception.", exceptRet, MailClientExceptionStatus.AsyncCallError);
			}

			// Reached only when the stored result is not an Exception.
			return res;
		}

		/// <summary>Occurs after a BeginConnect call has been completed.</summary>
		[Description("Occurs after a BeginConnect call has been completed.")]
		public event EventHandler<AsyncMethodCompletedEventArgs> ConnectCompleted
		{
			// Synchronized makes add and remove lock on this client instance, so concurrent
			// subscriptions from different threads cannot lose a handler. Outside code that locks
			// on the same client object contends for the same lock.
			[MethodImpl(MethodImplOptions.Synchronized)]
			add { _completedHandler01 += value; }
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove { _completedHandler01 -= value; }
		}

		/// <summary>Raises the ConnectCompleted event.</summary>
		/// <param name="asyncResult">The IAsyncResult of the completed operation.</param>
		protected virtual void OnConnectCompleted(IAsyncResult asyncResult)
		{
			// Copying the delegate to a local first means that a handler removed on another thread
			// between the null test and the call cannot turn the call into a null dereference.
			EventHandler<AsyncMethodCompletedEventArgs> handler = _completedHandler01;
			if (handler != null)
			{
				// With a synchronizing object set, BeginInvoke queues the handler on that object's
				// thread and returns without waiting. Without one, the handler runs on the thread
				// that invoked the callback. For an AsyncResultEx that is its background worker,
				// after the wait handle has been set.
				if (_synchronizingObject != null)
					_synchronizingObject.BeginInvoke(handler, new object[] { this, new AsyncMethodCompletedEventArgs(asyncResult) });
				else
					handler(this, new AsyncMethodCompletedEventArgs(asyncResult));
			}
		}

		/// <summary>Occurs after a BeginCopyMessage call has been completed.</summary>
		[Description("Occurs after a BeginCopyMessage call has been completed.")]
		public event EventHandler<AsyncMethodCompletedEventArgs> CopyMessageCompleted
		{
			// The handler list lives in _completedHandler02. BeginCopyMessage overloads without a
			// callback pass OnCopyMessageCompleted, which reads it.
			[MethodImpl(MethodImplOptions.Synchronized)]
			add { _completedHandler02 += value; }
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove { _completedHandler02 -= value; }
		}

		/// <summary>Raises the CopyMessageCompleted event.</summary>
		/// <param name="asyncResult">The IAsyncResult of the completed operation.</param>
		protected virtual void OnCopyMessageCompleted(IAsyncResult asyncResult)
		{
			// Once AsyncResultEx has set its wait handle, a handler can call EndCopyMessage inside
			// the event without blocking, because Finish returns at once.
			EventHandler<AsyncMethodCompletedEventArgs> handler = _completedHandler02;
			if (handler != null)
			{
				if (_synchronizingObject != null)
					_synchronizingObject.BeginInvoke(handler, new object[] { this, new AsyncMethodCompletedEventArgs(asyncResult) });
				else
					handler(this, new AsyncMethodCompletedEventArgs(asyncResult));
			}
		}

		/// <summary>Occurs after a BeginCreateMailbox call has been completed.</summary>
		[Description("Occurs after a BeginCreateMailbox call has been completed.")]
		public event EventHandler<AsyncMethodCompletedEventArgs> CreateMailboxCompleted
		{
			// Stored in _completedHandler03; the BeginCreateMailbox overloads without a callback
			// fire it.
			[MethodImpl(MethodImplOptions.Synchronized)]
			add { _completedHandler03 += value; }
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove { _completedHandler03 -= value; }
		}

		/// <summary>Raises the CreateMailboxCompleted event.</summary>
		/// <param name="asyncResult">The IAsyncResult of the completed operation.</param>
		protected virtual void OnCreateMailboxCompleted(IAsyncResult asyncResult)
		{
			// A caller that passes its own AsyncCallback to BeginCreateMailbox bypasses this
			// raiser, so the event does not fire for that call.
			EventHandler<AsyncMethodCompletedEventArgs> handler = _completedHandler03;
			if (handler != null)
			{
				if (_synchronizingObject != null)
					_synchronizingObject.BeginInvoke(handler, new object[] { this, new AsyncMethodCompletedEventArgs(asyncResult) });
				else
					handler(this, new AsyncMethodCompletedEventArgs(asyncResult));
			}
		}

		/// <summary>Occurs after a BeginDeleteMailbox call has been completed.</summary>
		[Description("Occurs after a BeginDeleteMailbox call has been completed.")]
		public event EventHandler<AsyncMethodCompletedEventArgs> DeleteMailboxCompleted
		{
			// Stored in _completedHandler04; fired through OnDeleteMailboxCompleted by the shorter
			// BeginDeleteMailbox overloads.
			[MethodImpl(MethodImplOptions.Synchronized)]
			add { _completedHandler04 += value; }
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove { _completedHandler04 -= value; }
		}

		/// <summary>Raises the DeleteMailboxCompleted event.</summary>
		/// <param name="asyncResult">The IAsyncResult of the completed operation.</param>
		protected virtual void OnDeleteMailboxCompleted(IAsyncResult asyncResult)
		{
			EventHandler<AsyncMethodCompletedEventArgs> handler = _completedHandler04;
			if (handler != null)
			{
				// Each branch builds its own AsyncMethodCompletedEventArgs around the same
				// IAsyncResult. The handler reads AsyncState and the End result from that object.
				if (_synchronizingObject != null)
					_synchronizingObject.BeginInvoke(handler, new object[] { this, new AsyncMethodCompletedEventArgs(asyncResult) });
				else
					handler(this, new AsyncMethodCompletedEventArgs(asyncResult));
			}
		}

		/// <summary>Occurs after a BeginDeleteMessage call has been completed.</summary>
		[Description("Occurs after a BeginDeleteMessage call has been completed.")]
		public event EventHandler<AsyncMethodCompletedEventArgs> DeleteMessageCompleted
		{
			// Stored in _completedHandler05. All three message-key forms of BeginDeleteMessage
			// fall back to the same raiser, so one event covers set, sequence-number and unique-id
			// deletes.
			[MethodImpl(MethodImplOptions.Synchronized)]
			add { _completedHandler05 += value; }
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove { _completedHandler05 -= value; }
		}

		/// <summary>Raises the DeleteMessageCompleted event.</summary>
		/// <param name="asyncResult">The IAsyncResult of the completed operation.</param>
		protected virtual void OnDeleteMessageCompleted(IAsyncResult asyncResult)
		{
			// The raiser is protected virtual, so a subclass can override it to observe
			// completions; an override that does not call the base method stops the event from
			// firing.
			EventHandler<AsyncMethodCompletedEventArgs> handler = _completedHandler05;
			if (handler != null)
			{
				if (_synchronizingObject != null)
					_synchronizingObject.BeginInvoke(handler, new object[] { this, new AsyncMethodCompletedEventArgs(asyncResult) });
				else
					handler(this, new AsyncMethodCompletedEventArgs(asyncResult));
			}
		}

		/// <summary>Occurs after a BeginDisconnect call has been completed.</summary>
		[Description("Occurs after a BeginDisconnect call has been completed.")]
		public event EventHandler<AsyncMethodCompletedEventArgs> DisconnectCompleted
		{
			// Stored in _completedHandler06; the shorter BeginDisconnect overloads fire it.
			[MethodImpl(MethodImplOptions.Synchronized)]
			add { _completedHandler06 += value; }
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove { _completedHandler06 -= value; }
		}

		/// <summary>Raises the DisconnectCompleted event.</summary>
		/// <param name="asyncResult">The IAsyncResult of the completed operation.</param>
		protected virtual void OnDisconnectCompleted(IAsyncResult asyncResult)
		{
			EventHandler<AsyncMethodCompletedEventArgs> handler = _completedHandler06;
			if (handler != null)
			{
				// In the marshalled branch the handler may run after the worker thread has ended,
				// so the handler should read its results through the IAsyncResult, not through
				// state the worker might still change.
				if (_synchronizingObject != null)
					_synchronizingObject.BeginInvoke(handler, new object[] { this, new AsyncMethodCompletedEventArgs(asyncResult) });
				else
					handler(this, new AsyncMethodCompletedEventArgs(asyncResult));
			}
		}

		/// <summary>Occurs after a BeginMailboxExists call has been completed.</summary>
		[Description("Occurs after a BeginMailboxExists call has been completed.")]
		public event EventHandler<AsyncMethodCompletedEventArgs> MailboxExistsCompleted
		{
			// Stored in _completedHandler07; the shorter BeginMailboxExists overloads fire it.
			[MethodImpl(MethodImplOptions.Synchronized)]
			add { _completedHandler07 += value; }
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove { _completedHandler07 -= value; }
		}

		/// <summary>Raises the MailboxExistsCompleted event.</summary>
		/// <param name="asyncResult">The IAsyncResult of the completed operation.</param>
		protected virtual void OnMailboxExistsCompleted(IAsyncResult asyncResult)
		{
			// The sender passed to handlers is always this client, in both branches.
			EventHandler<AsyncMethodCompletedEventArgs> handler = _completedHandler07;
			if (handler != null)
			{
				if (_synchronizingObject != null)
					_synchronizingObject.BeginInvoke(handler, new object[] { this, new AsyncMethodCompletedEventArgs(asyncResult) });
				else
					handler(this, new AsyncMethodCompletedEventArgs(asyncResult));
			}
		}

		/// <summary>Occurs after a BeginGetMailboxInfo call has been completed.</summary>
		[Description("Occurs after a BeginGetMailboxInfo call has been completed.")]
		public event EventHandler<AsyncMethodCompletedEventArgs> GetMailboxInfoCompleted
		{
			// Stored in _completedHandler08; the shorter BeginGetMailboxInfo overloads fire it.
			[MethodImpl(MethodImplOptions.Synchronized)]
			add { _completedHandler08 += value; }
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove { _completedHandler08 -= value; }
		}

		/// <summary>Raises the GetMailboxInfoCompleted event.</summary>
		/// <param name="asyncResult">The IAsyncResult of the completed operation.</param>
		protected virtual void OnGetMailboxInfoCompleted(IAsyncResult asyncResult)
		{
			EventHandler<AsyncMethodCompletedEventArgs> handler = _completedHandler08;
			if (handler != null)
			{
				// BeginInvoke takes the argument array as the handler's parameters in order:
				// sender first, then the event args.
				if (_synchronizingObject != null)
					_synchronizingObject.BeginInvoke(handler, new object[] { this, new AsyncMethodCompletedEventArgs(asyncResult) });
				else
					handler(this, new AsyncMethodCompletedEventArgs(asyncResult));
			}
		}

		/// <summary>Occurs after a BeginListMailboxes call has been completed.</summary>
		[Description("Occurs after a BeginListMailboxes call has been completed.")]
		public event EventHandler<AsyncMethodCompletedEventArgs> ListMailboxesCompleted
		{
			// Stored in _completedHandler09. All four shapes of BeginListMailboxes without a
			// callback route to this one event.
			[MethodImpl(MethodImplOptions.Synchronized)]
			add { _completedHandler09 += value; }
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove { _completedHandler09 -= value; }
		}

		/// <summary>Raises the ListMailboxesCompleted event.</summary>
		/// <param name="asyncResult">The IAsyncResult of the completed operation.</param>
		protected virtual void OnListMailboxesCompleted(IAsyncResult asyncResult)
		{
			EventHandler<AsyncMethodCompletedEventArgs> handler = _completedHandler09;
			if (handler != null)
			{
				if (_synchronizingObject != null)
					_synchronizingObject.BeginInvoke(handler, new object[] { this, new AsyncMethodCompletedEventArgs(asyncResult) });
				else
					handler(this, new AsyncMethodCompletedEventArgs(asyncResult));
			}
		}

		/// <summary>Occurs after a BeginDownloadMailMessage call has been completed.</summary>
		[Description("Occurs after a BeginDownloadMailMessage call has been completed.")]
		public event EventHandler<AsyncMethodCompletedEventArgs> DownloadMailMessageCompleted
		{
			// Stored in _completedHandler10; OnDownloadMailMessageCompleted is its raiser.
			[MethodImpl(MethodImplOptions.Synchronized)]
			add { _completedHandler10 += value; }
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove { _completedHandler10 -= value; }
		}

		/// <summary>Raises the DownloadMailMessageCompleted event.</summary>
		/// <param name="asyncResult">The IAsyncResult of the completed operation.</param>
		protected virtual void OnDownloadMailMessageCompleted(IAsyncResult asyncResult)
		{
			EventHandler<AsyncMethodCompletedEventArgs> handler = _completedHandler10;
			if (handler != null)
			{
				if (_synchronizingObject != null)
					_synchronizingObject.BeginInvoke(handler, new object[] { this, new AsyncMethodCompletedEventArgs(asyncResult) });
				else
					handler(this, new AsyncMethodCompletedEventArgs(asyncResult));
			}
		}

		/// <summary>Occurs after a BeginDownloadMessage call has been completed.</summary>
		[Description("Occurs after a BeginDownloadMessage call has been completed.")]
		public event EventHandler<AsyncMethodCompletedEventArgs> DownloadMessageCompleted
		{
			// Stored in _completedHandler11. Every BeginDownloadMessage overload without a
			// callback, whether it writes to a stream or a file and whether whole or partial,
			// fires this event.
			[MethodImpl(MethodImplOptions.Synchronized)]
			add { _completedHandler11 += value; }
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove { _completedHandler11 -= value; }
		}

		/// <summary>Raises the DownloadMessageCompleted event.</summary>
		/// <param name="asyncResult">The IAsyncResult of the completed operation.</param>
		protected virtual void OnDownloadMessageCompleted(IAsyncResult asyncResult)
		{
			EventHandler<AsyncMethodCompletedEventArgs> handler = _completedHandler11;
			if (handler != null)
			{
				if (_synchronizingObject != null)
					_synchronizingObject.BeginInvoke(handler, new object[] { this, new AsyncMethodCompletedEventArgs(asyncResult) });
				else
					handler(this, new AsyncMethodCompletedEventArgs(asyncResult));
			}
		}

		/// <summary>Occurs after a BeginDownloadMessageHeaders call has been completed.</summary>
		[Description("Occurs after a BeginDownloadMessageHeaders call has been completed.")]
		public event EventHandler<AsyncMethodCompletedEventArgs> DownloadMessageHeadersCompleted
		{
			// Stored in _completedHandler12; both key forms of BeginDownloadMessageHeaders fire it
			// when no callback is given.
			[MethodImpl(MethodImplOptions.Synchronized)]
			add { _completedHandler12 += value; }
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove { _completedHandler12 -= value; }
		}

		/// <summary>Raises the DownloadMessageHeadersCompleted event.</summary>
		/// <param name="asyncResult">The IAsyncResult of the completed operation.</param>
		protected virtual void OnDownloadMessageHeadersCompleted(IAsyncResult asyncResult)
		{
			EventHandler<AsyncMethodCompletedEventArgs> handler = _completedHandler12;
			if (handler != null)
			{
				if (_synchronizingObject != null)
					_synchronizingObject.BeginInvoke(handler, new object[] { this, new AsyncMethodCompletedEventArgs(asyncResult) });
				else
					handler(this, new AsyncMethodCompletedEventArgs(asyncResult));
			}
		}

		/// <summary>Occurs after a BeginListMessages call has been completed.</summary>
		[Description("Occurs after a BeginListMessages call has been completed.")]
		public event EventHandler<AsyncMethodCompletedEventArgs> ListMessagesCompleted
		{
			// Stored in _completedHandler13; OnListMessagesCompleted raises it.
			[MethodImpl(MethodImplOptions.Synchronized)]
			add { _completedHandler13 += value; }
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove { _completedHandler13 -= value; }
		}

		/// <summary>Raises the ListMessagesCompleted event.</summary>
		/// <param name="asyncResult">The IAsyncResult of the completed operation.</param>
		protected virtual void OnListMessagesCompleted(IAsyncResult asyncResult)
		{
			EventHandler<AsyncMethodCompletedEventArgs> handler = _completedHandler13;
			if (handler != null)
			{
				// Under direct invocation, an exception thrown by a handler is not caught by
				// AsyncResultEx.Run, whose try block covers only the method call.
				if (_synchronizingObject != null)
					_synchronizingObject.BeginInvoke(handler, new object[] { this, new AsyncMethodCompletedEventArgs(asyncResult) });
				else
					handler(this, new AsyncMethodCompletedEventArgs(asyncResult));
			}
		}

		/// <summary>Occurs after a BeginAuthenticate call has been completed.</summary>
		[Description("Occurs after a BeginAuthenticate call has been completed.")]
		public event EventHandler<AsyncMethodCompletedEventArgs> AuthenticateCompleted
		{
			// Stored in _completedHandler14; OnAuthenticateCompleted raises it through the same
			// two dispatch paths as the other events.
			[MethodImpl(MethodImplOptions.Synchronized)]
			add { _completedHandler14 += value; }
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove { _completedHandler14 -= value; }
		}

		/// <summary>Raises the AuthenticateCompleted event.</summary>
		/// <param name="asyncResult">The IAsyncResult of the completed operation.</param>
		protected virtual void OnAuthenticateCompleted(IAsyncResult asyncResult)
		{
			EventHandler<AsyncMethodCompletedEventArgs> handler = _completedHandler14;
			if (handler != null)
			{
				if (_synchronizingObject != null)
					_synchronizingObject.BeginInvoke(handler, new object[] { this, new AsyncMethodCompletedEventArgs(asyncResult) });
				else
					handler(this, new AsyncMethodCompletedEventArgs(asyncResult));
			}
		}

		/// <summary>Occurs after a BeginPurge call has been completed.</summary>
		[Description("Occurs after a BeginPurge call has been completed.")]
		public event EventHandler<AsyncMethodCompletedEventArgs> PurgeCompleted
		{
			// Stored in _completedHandler15; OnPurgeCompleted raises it.
			[MethodImpl(MethodImplOptions.Synchronized)]
			add { _completedHandler15 += value; }
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove { _completedHandler15 -= value; }
		}

		/// <summary>Raises the PurgeCompleted event.</summary>
		/// <param name="asyncResult">The IAsyncResult of the completed operation.</param>
		protected virtual void OnPurgeCompleted(IAsyncResult asyncResult)
		{
			EventHandler<AsyncMethodCompletedEventArgs> handler = _completedHandler15;
			if (handler != null)
			{
				if (_synchronizingObject != null)
					_synchronizingObject.BeginInvoke(handler, new object[] { this, new AsyncMethodCompletedEventArgs(asyncResult) });
				else
					handler(this, new AsyncMethodCompletedEventArgs(asyncResult));
			}
		}

		/// <summary>Occurs after a BeginReadResponse call has been completed.</summary>
		[Description("Occurs after a BeginReadResponse call has been completed.")]
		public event EventHandler<AsyncMethodCompletedEventArgs> ReadResponseCompleted
		{
			// Stored in _completedHandler16; OnReadResponseCompleted raises it.
			[MethodImpl(MethodImplOptions.Synchronized)]
			add { _completedHandler16 += value; }
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove { _completedHandler16 -= value; }
		}

		/// <summary>Raises the ReadResponseCompleted event.</summary>
		/// <param name="asyncResult">The IAsyncResult of the completed operation.</param>
		protected virtual void OnReadResponseCompleted(IAsyncResult asyncResult)
		{
			EventHandler<AsyncMethodCompletedEventArgs> handler = _completedHandler16;
			if (handler != null)
			{
				if (_synchronizingObject != null)
					_synchronizingObject.BeginInvoke(handler, new object[] { this, new AsyncMethodCompletedEventArgs(asyncResult) });
				else
					handler(this, new AsyncMethodCompletedEventArgs(asyncResult));
			}
		}

		/// <summary>Occurs after a BeginRenameMailbox call has been completed.</summary>
		[Description("Occurs after a BeginRenameMailbox call has been completed.")]
		public event EventHandler<AsyncMethodCompletedEventArgs> RenameMailboxCompleted
		{
			// Stored in _completedHandler17; OnRenameMailboxCompleted raises it.
			[MethodImpl(MethodImplOptions.Synchronized)]
			add { _completedHandler17 += value; }
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove { _completedHandler17 -= value; }
		}

		/// <summary>Raises the RenameMailboxCompleted event.</summary>
		/// <param name="asyncResult">The IAsyncResult of the completed operation.</param>
		protected virtual void OnRenameMailboxCompleted(IAsyncResult asyncResult)
		{
			EventHandler<AsyncMethodCompletedEventArgs> handler = _completedHandler17;
			if (handler != null)
			{
				if (_synchronizingObject != null)
					_synchronizingObject.BeginInvoke(handler, new object[] { this, new AsyncMethodCompletedEventArgs(asyncResult) });
				else
					handler(this, new AsyncMethodCompletedEventArgs(asyncResult));
			}
		}

		/// <summary>Occurs after a BeginSelect call has been completed.</summary>
		[Description("Occurs after a BeginSelect call has been completed.")]
		public event EventHandler<AsyncMethodCompletedEventArgs> SelectCompleted
		{
			// Stored in _completedHandler18; OnSelectCompleted raises it.
			[MethodImpl(MethodImplOptions.Synchronized)]
			add { _completedHandler18 += value; }
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove { _completedHandler18 -= value; }
		}

		/// <summary>Raises the SelectCompleted event.</summary>
		/// <param name="asyncResult">The IAsyncResult of the completed operation.</param>
		protected virtual void OnSelectCompleted(IAsyncResult asyncResult)
		{
			EventHandler<AsyncMethodCompletedEventArgs> handler = _completedHandler18;
			if (handler != null)
			{
				if (_synchronizingObject != null)
					_synchronizingObject.BeginInvoke(handler, new object[] { this, new AsyncMethodCompletedEventArgs(asyncResult) });
				else
					handler(this, new AsyncMethodCompletedEventArgs(asyncResult));
			}
		}

		/// <summary>Occurs after a BeginSendCommand call has been completed.</summary>
		[Description("Occurs after a BeginSendCommand call has been completed.")]
		public event EventHandler<AsyncMethodCompletedEventArgs> SendCommandCompleted
		{
			// Stored in _completedHandler19; OnSendCommandCompleted raises it.
			[MethodImpl(MethodImplOptions.Synchronized)]
			add { _completedHandler19 += value; }
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove { _completedHandler19 -= value; }
		}

		/// <summary>Raises the SendCommandCompleted event.</summary>
		/// <param name="asyncResult">The IAsyncResult of the completed operation.</param>
		protected virtual void OnSendCommandCompleted(IAsyncResult asyncResult)
		{
			EventHandler<AsyncMethodCompletedEventArgs> handler = _completedHandler19;
			if (handler != null)
			{
				if (_synchronizingObject != null)
					_synchronizingObject.BeginInvoke(handler, new object[] { this, new AsyncMethodCompletedEventArgs(asyncResult) });
				else
					handler(this, new AsyncMethodCompletedEventArgs(asyncResult));
			}
		}

		/// <summary>Occurs after a BeginFlag call has been completed.</summary>
		[Description("Occurs after a BeginFlag call has been completed.")]
		public event EventHandler<AsyncMethodCompletedEventArgs> FlagCompleted
		{
			// Stored in _completedHandler20; OnFlagCompleted raises it.
			[MethodImpl(MethodImplOptions.Synchronized)]
			add { _completedHandler20 += value; }
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove { _completedHandler20 -= value; }
		}

		/// <summary>Raises the FlagCompleted event.</summary>
		/// <param name="asyncResult">The IAsyncResult of the completed operation.</param>
		protected virtual void OnFlagCompleted(IAsyncResult asyncResult)
		{
			EventHandler<AsyncMethodCompletedEventArgs> handler = _completedHandler20;
			if (handler != null)
			{
				if (_synchronizingObject != null)
					_synchronizingObject.BeginInvoke(handler, new object[] { this, new AsyncMethodCompletedEventArgs(asyncResult) });
				else
					handler(this, new AsyncMethodCompletedEventArgs(asyncResult));
			}
		}

		/// <summary>Occurs after a BeginUploadMessage call has been completed.</summary>
		[Description("Occurs after a BeginUploadMessage call has been completed.")]
		public event EventHandler<AsyncMethodCompletedEventArgs> UploadMessageCompleted
		{
			// Stored in _completedHandler21; OnUploadMessageCompleted raises it.
			[MethodImpl(MethodImplOptions.Synchronized)]
			add { _completedHandler21 += value; }
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove { _completedHandler21 -= value; }
		}

		/// <summary>Raises the UploadMessageCompleted event.</summary>
		/// <param name="asyncResult">The IAsyncResult of the completed operation.</param>
		protected virtual void OnUploadMessageCompleted(IAsyncResult asyncResult)
		{
			EventHandler<AsyncMethodCompletedEventArgs> handler = _completedHandler21;
			if (handler != null)
			{
				if (_synchronizingObject != null)
					_synchronizingObject.BeginInvoke(handler, new object[] { this, new AsyncMethodCompletedEventArgs(asyncResult) });
				else
					handler(this, new AsyncMethodCompletedEventArgs(asyncResult));
			}
		}

		/// <summary>Occurs after a BeginSubscribe call has been completed.</summary>
		[Description("Occurs after a BeginSubscribe call has been completed.")]
		public event EventHandler<AsyncMethodCompletedEventArgs> SubscribeCompleted
		{
			// Stored in _completedHandler22; OnSubscribeCompleted raises it.
			[MethodImpl(MethodImplOptions.Synchronized)]
			add { _completedHandler22 += value; }
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove { _completedHandler22 -= value; }
		}

		/// <summary>Raises the SubscribeCompleted event.</summary>
		/// <param name="asyncResult">The IAsyncResult of the completed operation.</param>
		protected virtual void OnSubscribeCompleted(IAsyncResult asyncResult)
		{
			EventHandler<AsyncMethodCompletedEventArgs> handler = _completedHandler22;
			if (handler != null)
			{
				if (_synchronizingObject != null)
					_synchronizingObject.BeginInvoke(handler, new object[] { this, new AsyncMethodCompletedEventArgs(asyncResult) });
				else
					handler(this, new AsyncMethodCompletedEventArgs(asyncResult));
			}
		}

		/// <summary>Occurs after a BeginUndeleteMessage call has been completed.</summary>
		[Description("Occurs after a BeginUndeleteMessage call has been completed.")]
		public event EventHandler<AsyncMethodCompletedEventArgs> UndeleteMessageCompleted
		{
			// Stored in _completedHandler23; OnUndeleteMessageCompleted raises it.
			[MethodImpl(MethodImplOptions.Synchronized)]
			add { _completedHandler23 += value; }
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove { _completedHandler23 -= value; }
		}

		/// <summary>Raises the UndeleteMessageCompleted event.</summary>
		/// <param name="asyncResult">The IAsyncResult of the completed operation.</param>
		protected virtual void OnUndeleteMessageCompleted(IAsyncResult asyncResult)
		{
			EventHandler<AsyncMethodCompletedEventArgs> handler = _completedHandler23;
			if (handler != null)
			{
				if (_synchronizingObject != null)
					_synchronizingObject.BeginInvoke(handler, new object[] { this, new AsyncMethodCompletedEventArgs(asyncResult) });
				else
					handler(this, new AsyncMethodCompletedEventArgs(asyncResult));
			}
		}

		/// <summary>Occurs after a BeginDeselect call has been completed.</summary>
		[Description("Occurs after a BeginDeselect call has been completed.")]
		public event EventHandler<AsyncMethodCompletedEventArgs> DeselectCompleted
		{
			// Stored in _completedHandler24; OnDeselectCompleted raises it.
			[MethodImpl(MethodImplOptions.Synchronized)]
			add { _completedHandler24 += value; }
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove { _completedHandler24 -= value; }
		}

		/// <summary>Raises the DeselectCompleted event.</summary>
		/// <param name="asyncResult">The IAsyncResult of the completed operation.</param>
		protected virtual void OnDeselectCompleted(IAsyncResult asyncResult)
		{
			EventHandler<AsyncMethodCompletedEventArgs> handler = _completedHandler24;
			if (handler != null)
			{
				if (_synchronizingObject != null)
					_synchronizingObject.BeginInvoke(handler, new object[] { this, new AsyncMethodCompletedEventArgs(asyncResult) });
				else
					handler(this, new AsyncMethodCompletedEventArgs(asyncResult));
			}
		}

		/// <summary>Occurs after a BeginUnsubscribe call has been completed.</summary>
		[Description("Occurs after a BeginUnsubscribe call has been completed.")]
		public event EventHandler<AsyncMethodCompletedEventArgs> UnsubscribeCompleted
		{
			// Stored in _completedHandler25; OnUnsubscribeCompleted raises it.
			[MethodImpl(MethodImplOptions.Synchronized)]
			add { _completedHandler25 += value; }
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove { _completedHandler25 -= value; }
		}

		/// <summary>Raises the UnsubscribeCompleted event.</summary>
		/// <param name="asyncResult">The IAsyncResult of the completed operation.</param>
		protected virtual void OnUnsubscribeCompleted(IAsyncResult asyncResult)
		{
			EventHandler<AsyncMethodCompletedEventArgs> handler = _completedHandler25;
			if (handler != null)
			{
				if (_synchronizingObject != null)
					_synchronizingObject.BeginInvoke(handler, new object[] { this, new AsyncMethodCompletedEventArgs(asyncResult) });
				else
					handler(this, new AsyncMethodCompletedEventArgs(asyncResult));
			}
		}

		/// <summary>Occurs after a BeginNoop call has been completed.</summary>
		[Description("Occurs after a BeginNoop call has been completed.")]
		public event EventHandler<AsyncMethodCompletedEventArgs> NoopCompleted
		{
			// Stored in _completedHandler26. Both BeginNoop shapes without a callback fire it,
			// whether or not a duration is given.
			[MethodImpl(MethodImplOptions.Synchronized)]
			add { _completedHandler26 += value; }
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove { _completedHandler26 -= value; }
		}

		/// <summary>Raises the NoopCompleted event.</summary>
		/// <param name="asyncResult">The IAsyncResult of the completed operation.</param>
		protected virtual void OnNoopCompleted(IAsyncResult asyncResult)
		{
			EventHandler<AsyncMethodCompletedEventArgs> handler = _completedHandler26;
			if (handler != null)
			{
				// The last raiser follows the same pattern as every raiser above: the delegate is
				// read once, then marshalled when _synchronizingObject is set, or called directly
				// otherwise.
				if (_synchronizingObject != null)
					_synchronizingObject.BeginInvoke(handler, new object[] { this, new AsyncMethodCompletedEventArgs(asyncResult) });
				else
					handler(this, new AsyncMethodCompletedEventArgs(asyncResult));
			}
		}

		public IAsyncResult BeginDownloadMailMessage(int sequenceNumber, EnvelopeParts parts, AsyncCallback callback, object state)
		{
			// Converts the envelope parts with ToListOptions and forwards them, with the caller's
			// own callback and state, to the overload that takes those options.
			return BeginDownloadMailMessage(sequenceNumber, ToListOptions(parts), callback, state);
		}

		/// <summary>Starts an asynchronous Connect operation; EndConnect ends it.</summary>
		public IAsyncResult BeginConnect(string serverName, AsyncCallback callback, object state)
		{
			// Fills in DefaultPort, so the worker receives the same two arguments, name then port,
			// as the explicit-port overload with the same Connect entry.
			return BeginAsync(callback, state, ImapClientMethodList.Connect, new object[] { serverName, DefaultPort });
		}
		public IAsyncResult BeginConnect(string serverName, object state)
		{
			// The state-only form uses OnConnectCompleted as the callback, so completion is
			// reported through ConnectCompleted.
			return BeginConnect(serverName, OnConnectCompleted, state);
		}
		public IAsyncResult BeginConnect(string serverName)
		{
			// With no state argument, AsyncState of the returned result is null.
			return BeginConnect(serverName, OnConnectCompleted, null);
		}

		/// <summary>Starts an asynchronous Connect operation; EndConnect ends it.</summary>
		public IAsyncResult BeginConnect(string serverName, int serverPort, AsyncCallback callback, object state)
		{
			// The array is handed in order to the invoked method as its arguments. A boxed
			// argument that does not fit the target parameter fails only when the worker invokes
			// it, and the failure surfaces at End.
			return BeginAsync(callback, state, ImapClientMethodList.Connect, new object[] { serverName, serverPort });
		}
		public IAsyncResult BeginConnect(string serverName, int serverPort, object state)
		{
			return BeginConnect(serverName, serverPort, OnConnectCompleted, state);
		}
		public IAsyncResult BeginConnect(string serverName, int serverPort)
		{
			return BeginConnect(serverName, serverPort, OnConnectCompleted, null);
		}

		/// <summary>Starts an asynchronous Connect operation; EndConnect ends it.</summary>
		public IAsyncResult BeginConnect(string serverName, int serverPort, SecurityMode security, AsyncCallback callback, object state)
		{
			// The security mode selects the ConnectSsl entry, which takes a third argument; the
			// port has no default in this shape.
			return BeginAsync(callback, state, ImapClientMethodList.ConnectSsl, new object[] { serverName, serverPort, security });
		}
		public IAsyncResult BeginConnect(string serverName, int serverPort, SecurityMode security, object state)
		{
			return BeginConnect(serverName, serverPort, security, OnConnectCompleted, state);
		}
		public IAsyncResult BeginConnect(string serverName, int serverPort, SecurityMode security)
		{
			return BeginConnect(serverName, serverPort, security, OnConnectCompleted, null);
		}

		/// <summary>Starts an asynchronous CopyMessage operation; EndCopyMessage ends it.</summary>
		public IAsyncResult BeginCopyMessage(ImapMessageIdSet messageSet, string destinationFolder, AsyncCallback callback, object state)
		{
			// Copies by message set use the CopyMessage entry. The set object is passed by
			// reference to the worker, not copied.
			return BeginAsync(callback, state, ImapClientMethodList.CopyMessage, new object[] { messageSet, destinationFolder });
		}
		public IAsyncResult BeginCopyMessage(ImapMessageIdSet messageSet, string destinationFolder, object state)
		{
			return BeginCopyMessage(messageSet, destinationFolder, OnCopyMessageCompleted, state);
		}
		public IAsyncResult BeginCopyMessage(ImapMessageIdSet messageSet, string destinationFolder)
		{
			return BeginCopyMessage(messageSet, destinationFolder, OnCopyMessageCompleted, null);
		}

		/// <summary>Starts an asynchronous CopyMessage operation; EndCopyMessage ends it.</summary>
		public IAsyncResult BeginCopyMessage(int sequenceNumber, string destinationFolder, AsyncCallback callback, object state)
		{
			// Copies by sequence number use the separate CopyMessage1 entry; the int is boxed into
			// the argument array.
			return BeginAsync(callback, state, ImapClientMethodList.CopyMessage1, new object[] { sequenceNumber, destinationFolder });
		}
		public IAsyncResult BeginCopyMessage(int sequenceNumber, string destinationFolder, object state)
		{
			return BeginCopyMessage(sequenceNumber, destinationFolder, OnCopyMessageCompleted, state);
		}
		public IAsyncResult BeginCopyMessage(int sequenceNumber, string destinationFolder)
		{
			return BeginCopyMessage(sequenceNumber, destinationFolder, OnCopyMessageCompleted, null);
		}

		/// <summary>Starts an asynchronous CopyMessage operation; EndCopyMessage ends it.</summary>
		public IAsyncResult BeginCopyMessage(string uniqueId, string destinationFolder, AsyncCallback callback, object state)
		{
			// Copies by unique id use the CopyMessage2 entry. The argument's type, not its value,
			// picks the entry, so a numeric id given as a string goes this way.
			return BeginAsync(callback, state, ImapClientMethodList.CopyMessage2, new object[] { uniqueId, destinationFolder });
		}
		public IAsyncResult BeginCopyMessage(string uniqueId, string destinationFolder, object state)
		{
			return BeginCopyMessage(uniqueId, destinationFolder, OnCopyMessageCompleted, state);
		}
		public IAsyncResult BeginCopyMessage(string uniqueId, string destinationFolder)
		{
			return BeginCopyMessage(uniqueId, destinationFolder, OnCopyMessageCompleted, null);
		}

		/// <summary>Starts an asynchronous CreateMailbox operation; EndCreateMailbox ends it.</summary>
		public IAsyncResult BeginCreateMailbox(string mailbox, AsyncCallback callback, object state)
		{
			// Creating a mailbox runs the CreateFolder entry with the mailbox name as its only
			// argument.
			return BeginAsync(callback, state, ImapClientMethodList.CreateFolder, new object[] { mailbox });
		}
		public IAsyncResult BeginCreateMailbox(string mailbox, object state)
		{
			return BeginCreateMailbox(mailbox, OnCreateMailboxCompleted, state);
		}
		public IAsyncResult BeginCreateMailbox(string mailbox)
		{
			return BeginCreateMailbox(mailbox, OnCreateMailboxCompleted, null);
		}

		/// <summary>Starts an asynchronous DeleteMailbox operation; EndDeleteMailbox ends it.</summary>
		public IAsyncResult BeginDeleteMailbox(string mailbox, AsyncCallback callback, object state)
		{
			// Deleting a mailbox runs the DeleteFolder entry with the mailbox name as its only
			// argument.
			return BeginAsync(callback, state, ImapClientMethodList.DeleteFolder, new object[] { mailbox });
		}
		public IAsyncResult BeginDeleteMailbox(string mailbox, object state)
		{
			return BeginDeleteMailbox(mailbox, OnDeleteMailboxCompleted, state);
		}
		public IAsyncResult BeginDeleteMailbox(string mailbox)
		{
			return BeginDeleteMailbox(mailbox, OnDeleteMailboxCompleted, null);
		}

		/// <summary>Starts an asynchronous DeleteMessage operation; EndDeleteMessage ends it.</summary>
		public IAsyncResult BeginDeleteMessage(ImapMessageIdSet messageSet, AsyncCallback callback, object state)
		{
			// Deletes by message set use the DeleteMessage entry; deletes by number and by id use
			// DeleteMessage1 and DeleteMessage2.
			return BeginAsync(callback, state, ImapClientMethodList.DeleteMessage, new object[] { messageSet });
		}
		public IAsyncResult BeginDeleteMessage(ImapMessageIdSet messageSet, object state)
		{
			return BeginDeleteMessage(messageSet, OnDeleteMessageCompleted, state);
		}
		public IAsyncResult BeginDeleteMessage(ImapMessageIdSet messageSet)
		{
			return BeginDeleteMessage(messageSet, OnDeleteMessageCompleted, null);
		}

		/// <summary>Starts an asynchronous DeleteMessage operation; EndDeleteMessage ends it.</summary>
		public IAsyncResult BeginDeleteMessage(int sequenceNumber, AsyncCallback callback, object state)
		{
			// A one-element array holding the boxed sequence number.
			return BeginAsync(callback, state, ImapClientMethodList.DeleteMessage1, new object[] { sequenceNumber });
		}
		public IAsyncResult BeginDeleteMessage(int sequenceNumber, object state)
		{
			return BeginDeleteMessage(sequenceNumber, OnDeleteMessageCompleted, state);
		}
		public IAsyncResult BeginDeleteMessage(int sequenceNumber)
		{
			return BeginDeleteMessage(sequenceNumber, OnDeleteMessageCompleted, null);
		}

		/// <summary>Starts an asynchronous DeleteMessage operation; EndDeleteMessage ends it.</summary>
		public IAsyncResult BeginDeleteMessage(string uniqueId, AsyncCallback callback, object state)
		{
			// Holds the unique id as given; this method does not check for null or empty.
			return BeginAsync(callback, state, ImapClientMethodList.DeleteMessage2, new object[] { uniqueId });
		}
		public IAsyncResult BeginDeleteMessage(string uniqueId, object state)
		{
			return BeginDeleteMessage(uniqueId, OnDeleteMessageCompleted, state);
		}
		public IAsyncResult BeginDeleteMessage(string uniqueId)
		{
			return BeginDeleteMessage(uniqueId, OnDeleteMessageCompleted, null);
		}

		/// <summary>Starts an asynchronous Disconnect operation; EndDisconnect ends it.</summary>
		public IAsyncResult BeginDisconnect(AsyncCallback callback, object state)
		{
			// An empty argument array, so the entry must name a method with no parameters, or the
			// invoke fails on the worker.
			return BeginAsync(callback, state, ImapClientMethodList.Disconnect, new object[0]);
		}
		public IAsyncResult BeginDisconnect(object state)
		{
			return BeginDisconnect(OnDisconnectCompleted, state);
		}
		public IAsyncResult BeginDisconnect()
		{
			return BeginDisconnect(OnDisconnectCompleted, null);
		}

		/// <summary>Starts an asynchronous DownloadMessage operation; EndDownloadMessage ends it.</summary>
		public IAsyncResult BeginDownloadMessage(int sequenceNumber, Stream output, AsyncCallback callback, object state)
		{
			// The caller's Stream is shared with the worker thread from this call until End
			// returns.
			return BeginAsync(callback, state, ImapClientMethodList.GetMessage0, new object[] { sequenceNumber, output });
		}
		public IAsyncResult BeginDownloadMessage(int sequenceNumber, Stream output, object state)
		{
			return BeginDownloadMessage(sequenceNumber, output, OnDownloadMessageCompleted, state);
		}
		public IAsyncResult BeginDownloadMessage(int sequenceNumber, Stream output)
		{
			return BeginDownloadMessage(sequenceNumber, output, OnDownloadMessageCompleted, null);
		}

		/// <summary>Starts an asynchronous DownloadMessage operation; EndDownloadMessage ends it.</summary>
		public IAsyncResult BeginDownloadMessage(int sequenceNumber, Stream output, long remoteOffset, int length, AsyncCallback callback, object state)
		{
			// Partial download by sequence number. The argument order is number, stream, offset as
			// a long, then length as an int, and it must match the GetMessage0Part method's
			// parameters.
			return BeginAsync(callback, state, ImapClientMethodList.GetMessage0Part, new object[] { sequenceNumber, output, remoteOffset, length });
		}
		public IAsyncResult BeginDownloadMessage(int sequenceNumber, Stream output, long remoteOffset, int length, object state)
		{
			return BeginDownloadMessage(sequenceNumber, output, remoteOffset, length, OnDownloadMessageCompleted, state);
		}
		public IAsyncResult BeginDownloadMessage(int sequenceNumber, Stream output, long remoteOffset, int length)
		{
			return BeginDownloadMessage(sequenceNumber, output, remoteOffset, length, OnDownloadMessageCompleted, null);
		}

		/// <summary>Starts an asynchronous DownloadMessage operation; EndDownloadMessage ends it.</summary>
		public IAsyncResult BeginDownloadMessage(string uniqueId, Stream output, AsyncCallback callback, object state)
		{
			// Download by unique id into a stream runs the GetMessage1 entry.
			return BeginAsync(callback, state, ImapClientMethodList.GetMessage1, new object[] { uniqueId, output });
		}
		public IAsyncResult BeginDownloadMessage(string uniqueId, Stream output, object state)
		{
			return BeginDownloadMessage(uniqueId, output, OnDownloadMessageCompleted, state);
		}
		public IAsyncResult BeginDownloadMessage(string uniqueId, Stream output)
		{
			return BeginDownloadMessage(uniqueId, output, OnDownloadMessageCompleted, null);
		}

		/// <summary>Starts an asynchronous DownloadMessage operation; EndDownloadMessage ends it.</summary>
		public IAsyncResult BeginDownloadMessage(string uniqueId, Stream output, long remoteOffset, int length, AsyncCallback callback, object state)
		{
			// Partial download by unique id runs GetMessage1Part with the same offset and length
			// layout as the sequence-number form.
			return BeginAsync(callback, state, ImapClientMethodList.GetMessage1Part, new object[] { uniqueId, output, remoteOffset, length });
		}
		public IAsyncResult BeginDownloadMessage(string uniqueId, Stream output, long remoteOffset, int length, object state)
		{
			return BeginDownloadMessage(uniqueId, output, remoteOffset, length, OnDownloadMessageCompleted, state);
		}
		public IAsyncResult BeginDownloadMessage(string uniqueId, Stream output, long remoteOffset, int length)
		{
			return BeginDownloadMessage(uniqueId, output, remoteOffset, length, OnDownloadMessageCompleted, null);
		}

		/// <summary>Starts an asynchronous DownloadMessage operation; EndDownloadMessage ends it.</summary>
		public IAsyncResult BeginDownloadMessage(int sequenceNumber, string fileName, AsyncCallback callback, object state)
		{
			// Download by sequence number to a file name runs the GetMessage2 entry; the path is
			// passed as given.
			return BeginAsync(callback, state, ImapClientMethodList.GetMessage2, new object[] { sequenceNumber, fileName });
		}
		public IAsyncResult BeginDownloadMessage(int sequenceNumber, string fileName, object state)
		{
			return BeginDownloadMessage(sequenceNumber, fileName, OnDownloadMessageCompleted, state);
		}
		public IAsyncResult BeginDownloadMessage(int sequenceNumber, string fileName)
		{
			return BeginDownloadMessage(sequenceNumber, fileName, OnDownloadMessageCompleted, null);
		}

		/// <summary>Starts an asynchronous DownloadMessage operation; EndDownloadMessage ends it.</summary>
		public IAsyncResult BeginDownloadMessage(int sequenceNumber, string fileName, long remoteOffset, int length, AsyncCallback callback, object state)
		{
			// File download of a byte range by sequence number runs GetMessage2Part.
			return BeginAsync(callback, state, ImapClientMethodList.GetMessage2Part, new object[] { sequenceNumber, fileName, remoteOffset, length });
		}
		public IAsyncResult BeginDownloadMessage(int sequenceNumber, string fileName, long remoteOffset, int length, object state)
		{
			return BeginDownloadMessage(sequenceNumber, fileName, remoteOffset, length, OnDownloadMessageCompleted, state);
		}
		public IAsyncResult BeginDownloadMessage(int sequenceNumber, string fileName, long remoteOffset, int length)
		{
			return BeginDownloadMessage(sequenceNumber, fileName, remoteOffset, length, OnDownloadMessageCompleted, null);
		}

		/// <summary>Starts an asynchronous DownloadMessage operation; EndDownloadMessage ends it.</summary>
		public IAsyncResult BeginDownloadMessage(string uniqueId, string fileName, AsyncCallback callback, object state)
		{
			// File download by unique id runs the GetMessage3 entry.
			return BeginAsync(callback, state, ImapClientMethodList.GetMessage3, new object[] { uniqueId, fileName });
		}
		public IAsyncResult BeginDownloadMessage(string uniqueId, string fileName, object state)
		{
			return BeginDownloadMessage(uniqueId, fileName, OnDownloadMessageCompleted, state);
		}
		public IAsyncResult BeginDownloadMessage(string uniqueId, string fileName)
		{
			return BeginDownloadMessage(uniqueId, fileName, OnDownloadMessageCompleted, null);
		}

		/// <summary>Starts an asynchronous DownloadMessage operation; EndDownloadMessage ends it.</summary>
		public IAsyncResult BeginDownloadMessage(string uniqueId, string fileName, long remoteOffset, int length, AsyncCallback callback, object state)
		{
			// The last DownloadMessage shape: unique id, file name and range go to
			// GetMessage3Part.
			return BeginAsync(callback, state, ImapClientMethodList.GetMessage3Part, new object[] { uniqueId, fileName, remoteOffset, length });
		}
		public IAsyncResult BeginDownloadMessage(string uniqueId, string fileName, long remoteOffset, int length, object state)
		{
			return BeginDownloadMessage(uniqueId, fileName, remoteOffset, length, OnDownloadMessageCompleted, state);
		}
		public IAsyncResult BeginDownloadMessage(string uniqueId, string fileName, long remoteOffset, int length)
		{
			return BeginDownloadMessage(uniqueId, fileName, remoteOffset, length, OnDownloadMessageCompleted, null);
		}

		/// <summary>Starts an asynchronous DownloadMessageHeaders operation; EndDownloadMessageHeaders ends it.</summary>
		public IAsyncResult BeginDownloadMessageHeaders(int sequenceNumber, Stream output, AsyncCallback callback, object state)
		{
			// Headers by sequence number run the DownloadMessageHeaders entry into the caller's
			// stream.
			return BeginAsync(callback, state, ImapClientMethodList.DownloadMessageHeaders, new object[] { sequenceNumber, output });
		}
		public IAsyncResult BeginDownloadMessageHeaders(int sequenceNumber, Stream output, object state)
		{
			return BeginDownloadMessageHeaders(sequenceNumber, output, OnDownloadMessageHeadersCompleted, state);
		}
		public IAsyncResult BeginDownloadMessageHeaders(int sequenceNumber, Stream output)
		{
			return BeginDownloadMessageHeaders(sequenceNumber, output, OnDownloadMessageHeadersCompleted, null);
		}

		/// <summary>Starts an asynchronous DownloadMessageHeaders operation; EndDownloadMessageHeaders ends it.</summary>
		public IAsyncResult BeginDownloadMessageHeaders(string uniqueId, Stream output, AsyncCallback callback, object state)
		{
			// Headers by unique id run GetMessageHeaders1, a different entry from the
			// sequence-number form.
			return BeginAsync(callback, state, ImapClientMethodList.GetMessageHeaders1, new object[] { uniqueId, output });
		}
		public IAsyncResult BeginDownloadMessageHeaders(string uniqueId, Stream output, object state)
		{
			return BeginDownloadMessageHeaders(uniqueId, output, OnDownloadMessageHeadersCompleted, state);
		}
		public IAsyncResult BeginDownloadMessageHeaders(string uniqueId, Stream output)
		{
			return BeginDownloadMessageHeaders(uniqueId, output, OnDownloadMessageHeadersCompleted, null);
		}

		/// <summary>Starts an asynchronous GetMailboxInfo operation; EndGetMailboxInfo ends it.</summary>
		public IAsyncResult BeginGetMailboxInfo(string mailbox, AsyncCallback callback, object state)
		{
			// Mailbox information runs the GetFolderInfo entry with the mailbox name.
			return BeginAsync(callback, state, ImapClientMethodList.GetFolderInfo, new object[] { mailbox });
		}
		public IAsyncResult BeginGetMailboxInfo(string mailbox, object state)
		{
			return BeginGetMailboxInfo(mailbox, OnGetMailboxInfoCompleted, state);
		}
		public IAsyncResult BeginGetMailboxInfo(string mailbox)
		{
			return BeginGetMailboxInfo(mailbox, OnGetMailboxInfoCompleted, null);
		}

		/// <summary>Starts an asynchronous ListMailboxes operation; EndListMailboxes ends it.</summary>
		public IAsyncResult BeginListMailboxes(AsyncCallback callback, object state)
		{
			// With no mailbox, an empty string and two false flags are sent. Every ListMailboxes
			// shape fills the same three slots of one entry.
			return BeginAsync(callback, state, ImapClientMethodList.ListMailboxes, new object[] { "", false, false });
		}
		public IAsyncResult BeginListMailboxes(object state)
		{
			return BeginListMailboxes(OnListMailboxesCompleted, state);
		}
		public IAsyncResult BeginListMailboxes()
		{
			return BeginListMailboxes(OnListMailboxesCompleted, null);
		}

		/// <summary>Starts an asynchronous ListMailboxes operation; EndListMailboxes ends it.</summary>
		public IAsyncResult BeginListMailboxes(string mailbox, AsyncCallback callback, object state)
		{
			// Worked example: BeginListMailboxes("INBOX") sends ["INBOX", false, false] to the
			// ListMailboxes entry.
			return BeginAsync(callback, state, ImapClientMethodList.ListMailboxes, new object[] { mailbox, false, false });
		}
		public IAsyncResult BeginListMailboxes(string mailbox, object state)
		{
			return BeginListMailboxes(mailbox, OnListMailboxesCompleted, state);
		}
		public IAsyncResult BeginListMailboxes(string mailbox)
		{
			return BeginListMailboxes(mailbox, OnListMailboxesCompleted, null);
		}

		/// <summary>Starts an asynchronous ListMailboxes operation; EndListMailboxes ends it.</summary>
		public IAsyncResult BeginListMailboxes(string mailbox, bool subscribedOnly, AsyncCallback callback, object state)
		{
			// Worked example: BeginListMailboxes("INBOX", true) sends ["INBOX", true, false];
			// recursion stays off unless given.
			return BeginAsync(callback, state, ImapClientMethodList.ListMailboxes, new object[] { mailbox, subscribedOnly, false });
		}
		public IAsyncResult BeginListMailboxes(string mailbox, bool subscribedOnly, object state)
		{
			return BeginListMailboxes(mailbox, subscribedOnly, OnListMailboxesCompleted, state);
		}
		public IAsyncResult BeginListMailboxes(string mailbox, bool subscribedOnly)
		{
			return BeginListMailboxes(mailbox, subscribedOnly, OnListMailboxesCompleted, null);
		}

		/// <summary>Starts an asynchronous ListMailboxes operation; EndListMailboxes ends it.</summary>
		public IAsyncResult BeginListMailboxes(string mailbox, bool subscribedOnly, bool recursive, AsyncCallback callback, object state)
		{
			// The full form passes all three values unchanged, in mailbox, subscribedOnly,
			// recursive order.
			return BeginAsync(callback, state, ImapClientMethodList.ListMailboxes, new object[] { mailbox, subscribedOnly, recursive });
		}
		public IAsyncResult BeginListMailboxes(string mailbox, bool subscribedOnly, bool recursive, object state)
		{
			return BeginListMailboxes(mailbox, subscribedOnly, recursive, OnListMailboxesCompleted, state);
		}
		public IAsyncResult BeginListMailboxes(string mailbox, bool subscribedOnly, bool recursive)
		{
			return BeginListMailboxes(mailbox, subscribedOnly, recursive, OnListMailboxesCompleted, null);
		}

		/// <summary>Starts an asynchronous MailboxExists operation; EndMailboxExists ends it.</summary>
		public IAsyncResult BeginMailboxExists(string mailbox, AsyncCallback callback, object state)
		{
			// The mailbox name is the only argument to the MailboxExists entry; the result is read
			// back through EndMailboxExists.
			return BeginAsync(callback, state, ImapClientMethodList.MailboxExists, new object[] { mailbox });
		}
		public IAsyncResult BeginMailboxExists(string mailbox, object state)
		{
			return BeginMailboxExists(mailbox, OnMailboxExistsCompleted, state);
		}
		public IAsyncResult BeginMailboxExists(string mailbox)
		{
			return BeginMailboxExists(mailbox, OnMailboxExistsCompleted, null);
		}

		/// <summary>Starts an asynchronous Noop operation; EndNoop ends it.</summary>
		public IAsyncResult BeginNoop(AsyncCallback callback, object state)
		{
			// Without a duration, Noop runs the CheckForServerNotification entry with a duration
			// of 1.
			return BeginAsync(callback, state, ImapClientMethodList.CheckForServerNotification, new object[] { 1 });
		}
		public IAsyncResult BeginNoop(object state)
		{
			return BeginNoop(OnNoopCompleted, state);
		}
		public IAsyncResult BeginNoop()
		{
			return BeginNoop(OnNoopCompleted, null);
		}

		/// <summary>Starts an asynchronous Noop operation; EndNoop ends it.</summary>
		public IAsyncResult BeginNoop(int duration, AsyncCallback callback, object state)
		{
			// The duration is passed unchanged and unchecked here, so zero or a negative value
			// reaches the invoked method as given.
			return BeginAsync(callback, state, ImapClientMethodList.CheckForServerNotification, new object[] { duration });
		}
		public IAsyncResult BeginNoop(int duration, object state)
		{
			return BeginNoop(duration, OnNoopCompleted, state);
		}
		public IAsyncResult BeginNoop(int duration)
		{
			// The shortest form supplies OnNoopCompleted and a null state, so NoopCompleted
			// reports the result.
			return BeginNoop(duration, OnNoopCompleted, null);
		}

	}
}
