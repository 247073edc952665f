/*
 * Adds the asynchronous Begin/End pairs for Sftp operations, plus a MoveFiles overload that takes
 * a list of names. Each Begin method hands its arguments to BeginMethod together with an
 * SftpMethods handle, and the matching End method passes the same handle to EndMethod and casts
 * the boxed result to long, string or TimeSpan where there is one. The short Begin overloads use
 * the protected On...Completed method as callback with null state; that method raises the matching
 * ...Completed event through RaiseCompleted. Each event keeps its handlers in its own delegate
 * field.
 */
#region Using Directives

using System;
using System.ComponentModel;
using System.IO;
using Quatezo;
using Quatezo.IO;

#endregion

namespace Quatezo.Net
{
	/// <summary>
	/// The move overload with a list of names, and the asynchronous (Begin/End) forms of Sftp's
	/// own operations, run through FileSystem.BeginMethod/EndMethod with the handles of SftpMethods.
	/// </summary>
	public partial class Sftp
	{
		/// <summary>
		/// Moves the named entries of remoteDirectoryPath to destinationRemoteDirectoryPath on
		/// this server. null selects every entry.
		/// </summary>
		public void MoveFiles(
			string remoteDirectoryPath,
			string[] remoteFilesToTransfer,
			string destinationRemoteDirectoryPath,
			TransferOptions options)
		{
			// The flag is written into the caller's options object and stays set after the call.
			// This Sftp is given as both source and destination, so the transfer engine moves the
			// entries within one server.
			options.MoveFiles = true;
			FileSystem.TransferFiles(
				this,
				remoteDirectoryPath,
				remoteFilesToTransfer,
				this,
				destinationRemoteDirectoryPath,
				options);
		}

		/// <summary>
		/// Does nothing when no handler is attached. With a SynchronizingObject, the handler is
		/// queued through BeginInvoke to run on that object's thread, and this method returns
		/// without waiting. Otherwise, the handler runs at once on the calling thread.
		/// </summary>
		private void RaiseCompleted(EventHandler<AsyncMethodCompletedEventArgs> handler, IAsyncResult asyncResult)
		{
			if (handler == null)
				return;
			if (SynchronizingObject != null)
				SynchronizingObject.BeginInvoke(handler, new object[] { this, new AsyncMethodCompletedEventArgs(asyncResult) });
			else
				handler(this, new AsyncMethodCompletedEventArgs(asyncResult));
		}

		#region Connect

		/// <summary>Occurs after a BeginConnect call has been completed.</summary>
		[Description("Occurs after a BeginConnect call has been completed.")]
		public event EventHandler<AsyncMethodCompletedEventArgs> ConnectCompleted
		{
			// The numbered fields map in order to Connect, Authenticate, Disconnect, DownloadFile,
			// UploadFile, GetSymlinkPath, SetFileAttributes and GetServerTimeDifference. Pairing
			// an event with the wrong field would raise the wrong event.
			add { _funcCompleted1 += value; }
			remove { _funcCompleted1 -= value; }
		}

		/// <summary>
		/// This method is the callback of the short BeginConnect overload. An override can act on
		/// completion before raising the event, or instead of raising it.
		/// </summary>
		protected virtual void OnConnectCompleted(IAsyncResult asyncResult)
		{
			RaiseCompleted(_funcCompleted1, asyncResult);
		}

		/// <summary>
		/// When the caller supplies its own callback, ConnectCompleted is not raised unless that
		/// callback calls OnConnectCompleted itself.
		/// </summary>
		public IAsyncResult BeginConnect(string serverName, int port, AsyncCallback callback, object state)
		{
			return BeginMethod(callback, state, SftpMethods.ConnectMethod, serverName, port);
		}

		public IAsyncResult BeginConnect(string serverName, int port)
		{
			// The state is null here, so callers of this overload cannot tell concurrent calls
			// apart by AsyncState.
			return BeginConnect(serverName, port, OnConnectCompleted, null);
		}

		public void EndConnect(IAsyncResult asyncResult)
		{
			// The asyncResult must be the one BeginConnect returned.
			EndMethod(asyncResult, SftpMethods.ConnectMethod);
		}

		#endregion

		#region Authenticate

		/// <summary>Occurs after a BeginAuthenticate call has been completed.</summary>
		[Description("Occurs after a BeginAuthenticate call has been completed.")]
		public event EventHandler<AsyncMethodCompletedEventArgs> AuthenticateCompleted
		{
			add { _funcCompleted2 += value; }
			remove { _funcCompleted2 -= value; }
		}

		protected virtual void OnAuthenticateCompleted(IAsyncResult asyncResult)
		{
			RaiseCompleted(_funcCompleted2, asyncResult);
		}

		public IAsyncResult BeginAuthenticate(string userName, string password, string privateKeyPath, string passphrase, AsyncCallback callback, object state)
		{
			// All four credential values are passed even when some are null, so the operation
			// always receives the full parameter list.
			return BeginMethod(callback, state, SftpMethods.AuthenticateMethod, userName, password, privateKeyPath, passphrase);
		}

		public IAsyncResult BeginAuthenticate(string userName, string password)
		{
			// This overload authenticates by password only; the key path and passphrase are null.
			return BeginAuthenticate(userName, password, null, null, OnAuthenticateCompleted, null);
		}

		public void EndAuthenticate(IAsyncResult asyncResult)
		{
			EndMethod(asyncResult, SftpMethods.AuthenticateMethod);
		}

		#endregion

		#region Disconnect

		/// <summary>Occurs after a BeginDisconnect call has been completed.</summary>
		[Description("Occurs after a BeginDisconnect call has been completed.")]
		public event EventHandler<AsyncMethodCompletedEventArgs> DisconnectCompleted
		{
			add { _funcCompleted3 += value; }
			remove { _funcCompleted3 -= value; }
		}

		protected virtual void OnDisconnectCompleted(IAsyncResult asyncResult)
		{
			RaiseCompleted(_funcCompleted3, asyncResult);
		}

		public IAsyncResult BeginDisconnect(AsyncCallback callback, object state)
		{
			// Disconnect takes no arguments, so only the callback and state reach BeginMethod.
			return BeginMethod(callback, state, SftpMethods.DisconnectMethod);
		}

		public IAsyncResult BeginDisconnect()
		{
			return BeginDisconnect(OnDisconnectCompleted, null);
		}

		public void EndDisconnect(IAsyncResult asyncResult)
		{
			EndMethod(asyncResult, SftpMethods.DisconnectMethod);
		}

		#endregion

		#region DownloadFile

		/// <summary>Occurs after a BeginDownloadFile call has been completed.</summary>
		[Description("Occurs after a BeginDownloadFile call has been completed.")]
		public event EventHandler<AsyncMethodCompletedEventArgs> DownloadFileCompleted
		{
			add { _funcCompleted4 += value; }
			remove { _funcCompleted4 -= value; }
		}

		protected virtual void OnDownloadFileCompleted(IAsyncResult asyncResult)
		{
			RaiseCompleted(_funcCompleted4, asyncResult);
		}

		public IAsyncResult BeginDownloadFile(string remotePath, string localPath, AsyncCallback callback, object state)
		{
			// Both paths are checked here, so an invalid path throws from BeginDownloadFile
			// itself, before anything is handed to BeginMethod.
			FileSystemPath.ValidateRemotePath(remotePath, "remotePath");
			FileSystemPath.ValidateLocalPath(localPath, "localPath");
			// The values follow DownloadFileInternal's local-file overload. The local file is
			// created or replaced, and the caller's state becomes the progress userState. Both
			// offsets are 0, length -1 means the whole remote file, and remote length -1 marks the
			// size as unknown in progress events.
			return BeginMethod(callback, state, SftpMethods.DownloadFileInternalMethod, FileMode.Create, state, remotePath, 0L, localPath, 0L, -1L, -1L);
		}

		public IAsyncResult BeginDownloadFile(string remotePath, string localPath)
		{
			return BeginDownloadFile(remotePath, localPath, OnDownloadFileCompleted, null);
		}

		/// <summary>
		/// Completes a BeginDownloadFile call and returns the number of bytes downloaded.
		/// </summary>
		public long EndDownloadFile(IAsyncResult asyncResult)
		{
			// DownloadFileInternal returns a long, so the boxed result unboxes directly to the
			// byte count.
			return (long)EndMethod(asyncResult, SftpMethods.DownloadFileInternalMethod);
		}

		#endregion

		#region UploadFile

		/// <summary>Occurs after a BeginUploadFile call has been completed.</summary>
		[Description("Occurs after a BeginUploadFile call has been completed.")]
		public event EventHandler<AsyncMethodCompletedEventArgs> UploadFileCompleted
		{
			add { _funcCompleted5 += value; }
			remove { _funcCompleted5 -= value; }
		}

		protected virtual void OnUploadFileCompleted(IAsyncResult asyncResult)
		{
			RaiseCompleted(_funcCompleted5, asyncResult);
		}

		public IAsyncResult BeginUploadFile(string localPath, string remotePath, AsyncCallback callback, object state)
		{
			// As with BeginDownloadFile, an invalid path throws synchronously here.
			FileSystemPath.ValidateLocalPath(localPath, "localPath");
			FileSystemPath.ValidateRemotePath(remotePath, "remotePath");
			// The remote path comes before the local path here, the reverse of this method's
			// parameters. Upload mode with remote offset 0 creates or replaces the remote file,
			// local offset 0 starts at the file's beginning, and length -1 sends the whole file.
			return BeginMethod(callback, state, SftpMethods.UploadFileInternalMethod, UploadMode.Upload, state, remotePath, localPath, 0L, 0L, -1L);
		}

		public IAsyncResult BeginUploadFile(string localPath, string remotePath)
		{
			// With OnUploadFileCompleted as the callback, UploadFileCompleted is raised when the
			// upload ends.
			return BeginUploadFile(localPath, remotePath, OnUploadFileCompleted, null);
		}

		/// <summary>
		/// Completes a BeginUploadFile call and returns the number of bytes uploaded.
		/// </summary>
		public long EndUploadFile(IAsyncResult asyncResult)
		{
			return (long)EndMethod(asyncResult, SftpMethods.UploadFileInternalMethod);
		}

		#endregion

		#region GetSymlinkPath

		/// <summary>Occurs after a BeginGetSymlinkPath call has been completed.</summary>
		[Description("Occurs after a BeginGetSymlinkPath call has been completed.")]
		public event EventHandler<AsyncMethodCompletedEventArgs> GetSymlinkPathCompleted
		{
			add { _funcCompleted6 += value; }
			remove { _funcCompleted6 -= value; }
		}

		protected virtual void OnGetSymlinkPathCompleted(IAsyncResult asyncResult)
		{
			RaiseCompleted(_funcCompleted6, asyncResult);
		}

		public IAsyncResult BeginGetSymlinkPath(string path, AsyncCallback callback, object state)
		{
			// No path check is made before BeginMethod here, unlike the download and upload Begin
			// methods.
			return BeginMethod(callback, state, SftpMethods.GetSymlinkPathMethod, path);
		}

		public IAsyncResult BeginGetSymlinkPath(string path)
		{
			return BeginGetSymlinkPath(path, OnGetSymlinkPathCompleted, null);
		}

		public string EndGetSymlinkPath(IAsyncResult asyncResult)
		{
			// The result is a string path, unboxed by a plain cast.
			return (string)EndMethod(asyncResult, SftpMethods.GetSymlinkPathMethod);
		}

		#endregion

		#region SetFileAttributes

		/// <summary>Occurs after a BeginSetFileAttributes call has been completed.</summary>
		[Description("Occurs after a BeginSetFileAttributes call has been completed.")]
		public event EventHandler<AsyncMethodCompletedEventArgs> SetFileAttributesCompleted
		{
			add { _funcCompleted7 += value; }
			remove { _funcCompleted7 -= value; }
		}

		protected virtual void OnSetFileAttributesCompleted(IAsyncResult asyncResult)
		{
			RaiseCompleted(_funcCompleted7, asyncResult);
		}

		public IAsyncResult BeginSetFileAttributes(string path, SftpFileAttributes attributes, AsyncCallback callback, object state)
		{
			// The attributes object is passed on as given, without a null check at this point.
			return BeginMethod(callback, state, SftpMethods.SetFileAttributesMethod, path, attributes);
		}

		public IAsyncResult BeginSetFileAttributes(string path, SftpFileAttributes attributes)
		{
			return BeginSetFileAttributes(path, attributes, OnSetFileAttributesCompleted, null);
		}

		public void EndSetFileAttributes(IAsyncResult asyncResult)
		{
			EndMethod(asyncResult, SftpMethods.SetFileAttributesMethod);
		}

		#endregion

		#region GetServerTimeDifference

		/// <summary>Occurs after a BeginGetServerTimeDifference call has been completed.</summary>
		[Description("Occurs after a BeginGetServerTimeDifference call has been completed.")]
		public event EventHandler<AsyncMethodCompletedEventArgs> GetServerTimeDifferenceCompleted
		{
			add { _funcCompleted8 += value; }
			remove { _funcCompleted8 -= value; }
		}

		protected virtual void OnGetServerTimeDifferenceCompleted(IAsyncResult asyncResult)
		{
			RaiseCompleted(_funcCompleted8, asyncResult);
		}

		public IAsyncResult BeginGetServerTimeDifference(AsyncCallback callback, object state)
		{
			// The operation takes no arguments, so only the callback and state reach BeginMethod.
			return BeginMethod(callback, state, SftpMethods.GetServerTimeDifferenceMethod);
		}

		public IAsyncResult BeginGetServerTimeDifference()
		{
			return BeginGetServerTimeDifference(OnGetServerTimeDifferenceCompleted, null);
		}

		public TimeSpan EndGetServerTimeDifference(IAsyncResult asyncResult)
		{
			// The boxed result is unboxed as a TimeSpan, so the asyncResult must come from
			// BeginGetServerTimeDifference.
			return (TimeSpan)EndMethod(asyncResult, SftpMethods.GetServerTimeDifferenceMethod);
		}

		#endregion

		#region DownloadFiles, UploadFiles, MoveFiles

		/// <summary>Occurs after a BeginDownloadFiles call has been completed.</summary>
		[Description("Occurs after a BeginDownloadFiles call has been completed.")]
		public event EventHandler<AsyncMethodCompletedEventArgs> DownloadFilesCompleted
		{
			// DownloadFiles, UploadFiles and MoveFiles keep their handlers in named fields rather
			// than in the numbered _funcCompleted series.
			add { _funcDownloadFilesCompleted += value; }
			remove { _funcDownloadFilesCompleted -= value; }
		}

		protected virtual void OnDownloadFilesCompleted(IAsyncResult asyncResult)
		{
			RaiseCompleted(_funcDownloadFilesCompleted, asyncResult);
		}

		public IAsyncResult BeginDownloadFiles(string remoteDirectoryPath, string localDirectoryPath, TransferOptions options, AsyncCallback callback, object state)
		{
			// The options object is passed on as given, and its settings apply when the operation
			// runs.
			return BeginMethod(callback, state, SftpMethods.DownloadFilesMethod, remoteDirectoryPath, localDirectoryPath, options);
		}

		public IAsyncResult BeginDownloadFiles(string remoteDirectoryPath, string localDirectoryPath, TransferOptions options)
		{
			return BeginDownloadFiles(remoteDirectoryPath, localDirectoryPath, options, OnDownloadFilesCompleted, null);
		}

		public void EndDownloadFiles(IAsyncResult asyncResult)
		{
			EndMethod(asyncResult, SftpMethods.DownloadFilesMethod);
		}

		/// <summary>Occurs after a BeginUploadFiles call has been completed.</summary>
		[Description("Occurs after a BeginUploadFiles call has been completed.")]
		public event EventHandler<AsyncMethodCompletedEventArgs> UploadFilesCompleted
		{
			add { _funcUploadFilesCompleted += value; }
			remove { _funcUploadFilesCompleted -= value; }
		}

		protected virtual void OnUploadFilesCompleted(IAsyncResult asyncResult)
		{
			RaiseCompleted(_funcUploadFilesCompleted, asyncResult);
		}

		public IAsyncResult BeginUploadFiles(string localDirectoryPath, string remoteDirectoryPath, TransferOptions options, AsyncCallback callback, object state)
		{
			// The local directory comes first and the remote one second, the reverse of
			// BeginDownloadFiles.
			return BeginMethod(callback, state, SftpMethods.UploadFilesMethod, localDirectoryPath, remoteDirectoryPath, options);
		}

		public IAsyncResult BeginUploadFiles(string localDirectoryPath, string remoteDirectoryPath, TransferOptions options)
		{
			return BeginUploadFiles(localDirectoryPath, remoteDirectoryPath, options, OnUploadFilesCompleted, null);
		}

		public void EndUploadFiles(IAsyncResult asyncResult)
		{
			EndMethod(asyncResult, SftpMethods.UploadFilesMethod);
		}

		/// <summary>Occurs after a BeginMoveFiles call has been completed.</summary>
		[Description("Occurs after a BeginMoveFiles call has been completed.")]
		public event EventHandler<AsyncMethodCompletedEventArgs> MoveFilesCompleted
		{
			add { _funcMoveFilesCompleted += value; }
			remove { _funcMoveFilesCompleted -= value; }
		}

		protected virtual void OnMoveFilesCompleted(IAsyncResult asyncResult)
		{
			RaiseCompleted(_funcMoveFilesCompleted, asyncResult);
		}

		public IAsyncResult BeginMoveFiles(string remoteDirectoryPath, string destinationRemoteDirectoryPath, TransferOptions options, AsyncCallback callback, object state)
		{
			// This form takes no list of names, and unlike the synchronous MoveFiles overload it
			// does not set options.MoveFiles before passing options on.
			return BeginMethod(callback, state, SftpMethods.MoveFilesMethod, remoteDirectoryPath, destinationRemoteDirectoryPath, options);
		}

		public IAsyncResult BeginMoveFiles(string remoteDirectoryPath, string destinationRemoteDirectoryPath, TransferOptions options)
		{
			// With OnMoveFilesCompleted as the callback and null state, MoveFilesCompleted is
			// raised when the move ends.
			return BeginMoveFiles(remoteDirectoryPath, destinationRemoteDirectoryPath, options, OnMoveFilesCompleted, null);
		}

		public void EndMoveFiles(IAsyncResult asyncResult)
		{
			// There is no result to return; EndMethod is called only to end the operation started
			// by BeginMoveFiles.
			EndMethod(asyncResult, SftpMethods.MoveFilesMethod);
		}

		#endregion
	}
}
