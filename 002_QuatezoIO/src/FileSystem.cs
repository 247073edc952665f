using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using Quatezo.Diagnostics;

namespace Quatezo.IO
{
	/// <summary>
	/// Base class for all file systems implementation.
	/// </summary>
	[ToolboxItem(false)]
	public abstract class FileSystem : Component, IFileSystem
	{
        /// <summary>
        /// The default date and time used for newly created file information objects.
        /// </summary>
        public static DateTime DefaultFileDateTime = new DateTime(1970, 1, 1);

        /// <summary>
        /// Compares files by size.
        /// </summary>
        public static FileComparer FileSizeComparer = new FileSizeComparer();

        /// <summary>
        /// Compares files by size and checks whether the transfer can be resumed.
        /// </summary>
        public static FileComparer FileSizeComparerWithResumabilityCheck = new FileSizeComparer(true);

        /// <summary>
        /// Compares files by content.
        /// </summary>
        public static FileComparer FileContentComparer = new FileContentComparer();

        /// <summary>
        /// Compares files by content and checks whether the transfer can be resumed.
        /// </summary>
        public static FileComparer FileContentComparerWithResumabilityCheck = new FileContentComparer(true);

        /// <summary>
        /// Compares files by attributes.
        /// </summary>
        public static FileComparer FileAttributesComparer = new FileAttributesComparer();

        /// <summary>
        /// Compares files by name, ignoring case.
        /// </summary>
        public static FileComparer FileNameComparer = new FileNameComparer();

        /// <summary>
        /// Compares files by name, case sensitive.
        /// </summary>
        public static FileComparer FileNameComparerCaseSensitive = new FileNameComparer(false);

        /// <summary>
        /// Compares files by last write time.
        /// </summary>
        public static FileComparer FileLastWriteTimeComparer = new FileLastWriteTimeComparer();

        public abstract FileSystemFeatures FileSystemFeatures { get; }

        protected abstract Exception ProcessException(Exception x);

        public abstract bool ChangeDirectoryBeforeListing { get; set; }

        public abstract bool ChangeDirectoryBeforeFileOperation { get; set; }

        public abstract char[] DirectorySeparators { get; }

        public abstract char[] InvalidPathChars { get; }

        public abstract string GetCurrentDirectory();

        public abstract void SetCurrentDirectory(string path);

        public abstract string NormalizePath(string path);

        public abstract CanGetStreamResult CanGetStreamForWriting { get; }

        public abstract CanGetStreamResult CanGetStreamForReading { get; }

        public abstract IFileInfo CreateFileInfo(string path, FileAttributes attrs, long size, DateTime lastWriteTime);

        public abstract void CreateDirectory(string path);

        public abstract void DeleteDirectory(string path);

        public abstract IFileInfoCollection ListDirectory();

        public abstract IFileInfoCollection ListDirectory(SearchCondition searchCondition);

        public abstract IFileInfoCollection ListDirectory(SearchCondition searchCondition, bool alwaysIncludeDirectories);

        public abstract IFileInfoCollection ListDirectory(string path);

        public abstract IFileInfoCollection ListDirectory(string path, SearchCondition searchCondition);

        public abstract IFileInfoCollection ListDirectory(string path, SearchCondition searchCondition, bool alwaysIncludeDirectories);

        public abstract string[] ListName();

        public abstract string[] ListName(string path);

        public abstract string[] ListRawName();

        public abstract string[] ListRawName(string path);

        public abstract bool DirectoryExists(string directoryPath);
        public abstract void ValidatePath(string path, string paramName);

        public abstract void ValidatePathCanBeEmpty(string path, string paramName);

        public abstract string CombinePath(string path1, string path2);

        public abstract string GetDirectoryName(string path);

        public abstract string GetFileName(string path);

        public abstract bool IsPathRooted(string path);

        public abstract bool FileExists(string filePath);

        public abstract void Rename(string path, string newPath);

        public abstract void SetLastWriteTime(string path, DateTime lastWriteTime);

        public abstract DateTime GetLastWriteTime(string path);

        public abstract long GetFileLength(string filePath);

        public abstract long TransferDataFromStreamToFile(IFileSystem sourceFileSystem, IFileInfo sourceFile, Stream source, long sourceOffset, IFileInfo destinationFile, long destinationOffset, long length);

        public abstract long TransferDataFromStreamToFile(IFileSystem sourceFileSystem, IFileInfo sourceFile, Stream source, IFileInfo destinationFile);

        public abstract long TransferDataFromFileToStream(IFileInfo sourceFile, long sourceOffset, IFileSystem destinationFileSystem, IFileInfo destinationFile, Stream destinationStream, long length);

        protected internal abstract long TransferDataFromFileToStream(IFileInfo sourceFile, IFileSystem destinationFileSystem, IFileInfo destFile, Stream destinationStream, bool forComparison, long offset);

        public abstract Stream GetStreamForWriting(string filePath, long offset);

        public abstract Stream GetStreamForReading(string filePath, long offset);

		/// <summary>
		/// Gets the last file transfer statistics object.
		/// </summary>
		/// <value>The statistics object.</value>
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		[Browsable(false)]
		public FileSystemTransferStatistics LastTransferStatistics
		{
			get { return m_LastTransferStatistics; }
			internal set { m_LastTransferStatistics = value; }
		}
		private FileSystemTransferStatistics m_LastTransferStatistics = new FileSystemTransferStatistics();

        public abstract IFileInfo GetFileInfo(string path);

        public abstract void DeleteFile(string path);


        public abstract IFileSystem Clone();
        internal abstract void ClearTempCurrentDirectory();

        #region Asynchronous pattern

        /// <summary>
        /// Begins an asynchronous method.
        /// </summary>
        /// <param name="callback">An optional asynchronous callback, to be called when the operation is complete.</param>
        /// <param name="state">A user-provided object that distinguishes this particular asynchronous request from other requests.</param>
        /// <param name="asyncCallDelegate">The method invoked asynchronously.</param>
        /// <param name="arguments">The arguments used to call the method.</param>
        /// <returns>An object used to represent the status of an asynchronous operation.</returns>
        internal virtual IAsyncResult BeginMethod(AsyncCallback callback, object state, MethodInfo asyncCallDelegate, params object[] arguments)
        {
            // If a caller passes null for the params array, it becomes an array holding a single
            // null argument, so the invoked method still receives one parameter.
            if (arguments == null)
                arguments = new object[1];

            AsyncHelper.AsynchronousResult asyncResult = new AsyncHelper.AsynchronousResult(this, asyncCallDelegate, callback, state, arguments);
            asyncResult.BeginMethod();

            return asyncResult;
        }

        /// <summary>
        /// Completes an asynchronous method.
        /// </summary>
        /// <param name="asyncResult">An object used to represent the status of an asynchronous operation.</param>
        /// <param name="asyncCallDelegate">The method invoked asynchronously.</param>
        /// <returns>The object returned by the <see paramref="asyncCallDelegate"/></returns>
        internal virtual object EndMethod(IAsyncResult asyncResult, MethodBase asyncCallDelegate)
        {
            AsyncHelper.AsynchronousResult asynch = asyncResult as AsyncHelper.AsynchronousResult;
            MethodInfo methCall = asyncCallDelegate as MethodInfo;
            // The result must have come from BeginMethod and the descriptor must name a method.
            // Otherwise a Begin/End mismatch is reported against asyncResult.
            if ((asynch == null) || (methCall == null))
                throw new ArgumentException(string.Format(System.Globalization.CultureInfo.InvariantCulture,
                                "The IAsyncResult object supplied to End{0} was not returned from the corresponding Begin{0} method on this class."
                                , asyncCallDelegate.Name), "asyncResult");

            object result = asynch.EndMethod(this, methCall);

            // The worker returns an exception as its result instead of throwing it. It is thrown
            // here, on the caller of End, rather than on the worker thread.
            Exception x = result as Exception;
            if (x == null)
                return result;

            // A FileOperationException is rethrown as it is. Any other exception is wrapped with
            // the AsyncCallError status.
            FileOperationException ex = x as FileOperationException;
            if (ex != null)
                throw ex;

            throw new FileOperationException("Asynchronous call exception.", x, FileOperationExceptionStatus.AsyncCallError);
        }

        internal static string ValidateMethods()
        {
            return MethodsValidator.Validate(typeof(FileSystemMethods));
        }

        /// <summary>
        /// Returns true when the name matches the wildcard mask ('*' and '?').
        /// </summary>
        internal static bool IsWildcardMatch(string mask, string name, bool ignoreCase)
        {
            return FileSystemPath.MaskToRegex(mask, !ignoreCase).IsMatch(name);
        }
        #endregion

        #region AsyncGetDirectorySize
        /// <summary>
        /// Occurs after a BeginGetDirectorySize call has been completed.
        /// </summary>
        [Description("Occurs after a BeginGetDirectorySize call has been completed.")]
        public event EventHandler<AsyncMethodCompletedEventArgs> GetDirectorySizeCompleted;

        /// <summary>
        /// Raises the OnGetDirectorySizeCompleted event.
        /// </summary>
        /// <param name="asyncResult">An object used to represent the status of an asynchronous operation.</param>
        protected virtual void OnGetDirectorySizeCompleted(IAsyncResult asyncResult)
        {
            if (this.GetDirectorySizeCompleted == null)
                return;

            // When a synchronizing object is set, the event is posted to its thread without
            // waiting. Otherwise handlers run on the thread that completed the operation.
            if (m_syncObject != null)
                m_syncObject.BeginInvoke(this.GetDirectorySizeCompleted, new object[] { this, new AsyncMethodCompletedEventArgs(asyncResult) });
            else
                this.GetDirectorySizeCompleted(this, new AsyncMethodCompletedEventArgs(asyncResult));
        }

        /// <summary>
        /// Begins an asynchronous call to retrieve the size for the specified directory.
        /// </summary>
        /// <param name="path">The directory path on the file system read.</param>
        /// <param name="recursive">true to retrieve the size recursively; otherwise false.</param>
        /// <param name="searchConditions">Defines the search conditions to match while browsing the directory tree or null to match any file.</param>
        /// <param name="callback">An optional asynchronous callback, to be called when the operation is complete.</param>
        /// <param name="state">A user-provided object that distinguishes this particular asynchronous request from other requests.</param>
        /// <returns>An object used to represent the status of an asynchronous operation.</returns>
        public IAsyncResult BeginGetDirectorySize(string path, bool recursive, SearchCondition searchConditions, AsyncCallback callback, object state)
        {
            FileSystemPath.ValidateRemotePathCanBeEmpty(path, "path");
            return this.BeginMethod(callback, state, FileSystemMethods.GetDirectorySizeMethod, path, recursive, searchConditions);
        }

        /// <summary>
        /// Begins an asynchronous call to retrieve the size for the specified directory using OnGetDirectorySizeCompleted as default completion method.
        /// </summary>
        /// <param name="path">The directory path on the file system read.</param>
        /// <param name="recursive">true to retrieve the size recursively; otherwise false.</param>
        /// <param name="searchConditions">Defines the search conditions to match while browsing the directory tree or null to match any file.</param>
        /// <param name="state">A user-provided object that distinguishes this particular asynchronous request from other requests.</param>
        /// <returns>An object used to represent the status of an asynchronous operation.</returns>
        public IAsyncResult BeginGetDirectorySize(string path, bool recursive, SearchCondition searchConditions, object state)
        {
            return this.BeginGetDirectorySize(path, recursive, searchConditions, new AsyncCallback(this.OnGetDirectorySizeCompleted), state);
        }

        /// <summary>
        /// Begins an asynchronous call to retrieve the size for the specified directory using OnGetDirectorySizeCompleted as default completion method.
        /// </summary>
        /// <param name="path">The directory path on the file system read.</param>
        /// <param name="recursive">true to retrieve the size recursively; otherwise false.</param>
        /// <param name="searchConditions">Defines the search conditions to match while browsing the directory tree or null to match any file.</param>
        /// <returns>An object used to represent the status of an asynchronous operation.</returns>
        public IAsyncResult BeginGetDirectorySize(string path, bool recursive, SearchCondition searchConditions)
        {
            return this.BeginGetDirectorySize(path, recursive, searchConditions, new AsyncCallback(this.OnGetDirectorySizeCompleted), null);
        }

        /// <summary>
        ///  Completes a call to BeginGetDirectorySize.
        /// </summary>
        /// <param name="asyncResult">An object used to represent the status of an asynchronous operation.</param>
        /// <returns>The total length in bytes of the specified directory.</returns>
        public long EndGetDirectorySize(IAsyncResult asyncResult)
        {
            return (long)this.EndMethod(asyncResult, FileSystemMethods.GetDirectorySizeMethod);
        }
        #endregion.

        #region AsyncDeleteDirectory
        /// <summary>
        /// Occurs after a BeginDeleteDirectory call has been completed.
        /// </summary>
        [Description("Occurs after a BeginDeleteDirectory call has been completed.")]
        public event EventHandler<AsyncMethodCompletedEventArgs> DeleteDirectoryCompleted;

        /// <summary>
        /// Raises the OnDeleteDirectoryCompleted event.
        /// </summary>
        /// <param name="asyncResult">An object used to represent the status of an asynchronous operation.</param>
        protected virtual void OnDeleteDirectoryCompleted(IAsyncResult asyncResult)
        {
            if (this.DeleteDirectoryCompleted != null)
            {
                if (m_syncObject != null)
                    m_syncObject.BeginInvoke(this.DeleteDirectoryCompleted, new object[] { this, new AsyncMethodCompletedEventArgs(asyncResult) });
                else
                    this.DeleteDirectoryCompleted(this, new AsyncMethodCompletedEventArgs(asyncResult));
            }
        }

        /// <summary>
        /// Begins an asynchronous call to delete the specified directory on the file system.
        /// </summary>
        /// <param name="path">The path of the directory to delete.</param>
        /// <param name="recursive">true to also delete the subdirectories and files recursively; otherwise false.</param>
        /// <param name="searchConditions">Defines the search conditions to match while browsing the directory tree or null to match any file.</param>
        /// <param name="callback">An optional asynchronous callback, to be called when the operation is complete.</param>
        /// <param name="state">A user-provided object that distinguishes this particular asynchronous request from other requests.</param>
        /// <returns>An object used to represent the status of an asynchronous operation.</returns>
        public IAsyncResult BeginDeleteDirectory(string path, bool recursive, SearchCondition searchConditions, AsyncCallback callback, object state)
        {
            FileSystemPath.ValidateRemotePath(path, "path");
            return this.BeginMethod(callback, state, FileSystemMethods.DeleteDirectoryMethod, path, recursive, searchConditions);
        }

        /// <summary>
        /// Begins an asynchronous call to delete the specified directory on the file system using OnDeleteDirectoryCompleted as default completion method.
        /// </summary>
        /// <param name="path">The path of the directory to delete.</param>
        /// <param name="recursive">true to also delete the subdirectories and files recursively; otherwise false.</param>
        /// <param name="searchConditions">Defines the search conditions to match while browsing the directory tree or null to match any file.</param>
        /// <param name="state">A user-provided object that distinguishes this particular asynchronous request from other requests.</param>
        /// <returns>An object used to represent the status of an asynchronous operation.</returns>
        public IAsyncResult BeginDeleteDirectory(string path, bool recursive, SearchCondition searchConditions, object state)
        {
            return this.BeginDeleteDirectory(path, recursive, searchConditions, new AsyncCallback(this.OnDeleteDirectoryCompleted), state);
        }

        /// <summary>
        /// Begins an asynchronous call to delete the specified directory on the file system using OnDeleteDirectoryCompleted as default completion method.
        /// </summary>
        /// <param name="path">The path of the directory to delete.</param>
        /// <param name="recursive">true to also delete the subdirectories and files recursively; otherwise false.</param>
        /// <param name="searchConditions">Defines the search conditions to match while browsing the directory tree or null to match any file.</param>
        /// <returns>An object used to represent the status of an asynchronous operation.</returns>
        public IAsyncResult BeginDeleteDirectory(string path, bool recursive, SearchCondition searchConditions)
        {
            return this.BeginDeleteDirectory(path, recursive, searchConditions, new AsyncCallback(this.OnDeleteDirectoryCompleted), null);
        }

        /// <summary>
        /// Begins an asynchronous call to delete the specified directory on the file system.
        /// </summary>
        /// <param name="path">The path of the directory to delete.</param>
        /// <param name="recursive">true to also delete the subdirectories and files recursively; otherwise false.</param>
        /// <param name="callback">An optional asynchronous callback, to be called when the operation is complete.</param>
        /// <param name="state">A user-provided object that distinguishes this particular asynchronous request from other requests.</param>
        /// <returns>An object used to represent the status of an asynchronous operation.</returns>
        public IAsyncResult BeginDeleteDirectory(string path, bool recursive, AsyncCallback callback, object state)
        {
            FileSystemPath.ValidateRemotePath(path, "path");
            return this.BeginMethod(callback, state, FileSystemMethods.DeleteDirectoryMethod, path, recursive, null);
        }

        /// <summary>
        /// Begins an asynchronous call to delete the specified directory on the file system using OnDeleteDirectoryCompleted as default completion method.
        /// </summary>
        /// <param name="path">The path of the directory to delete.</param>
        /// <param name="recursive">true to also delete the subdirectories and files recursively; otherwise false.</param>
        /// <param name="state">A user-provided object that distinguishes this particular asynchronous request from other requests.</param>
        /// <returns>An object used to represent the status of an asynchronous operation.</returns>
        public IAsyncResult BeginDeleteDirectory(string path, bool recursive, object state)
        {
            return this.BeginDeleteDirectory(path, recursive, new AsyncCallback(this.OnDeleteDirectoryCompleted), state);
        }

        /// <summary>
        /// Begins an asynchronous call to delete the specified directory on the file system using OnDeleteDirectoryCompleted as default completion method.
        /// </summary>
        /// <param name="path">The path of the directory to delete.</param>
        /// <param name="recursive">true to also delete the subdirectories and files recursively; otherwise false.</param>
        /// <returns>An object used to represent the status of an asynchronous operation.</returns>
        public IAsyncResult BeginDeleteDirectory(string path, bool recursive)
        {
            return this.BeginDeleteDirectory(path, recursive, (SearchCondition)null);
        }

        /// <summary>
        /// Begins an asynchronous call to delete the specified directory on the file system.
        /// </summary>
        /// <param name="remotePath">The path of the directory to delete.</param>
        /// <param name="callback">An optional asynchronous callback, to be called when the operation is complete.</param>
        /// <param name="state">A user-provided object that distinguishes this particular asynchronous request from other requests.</param>
        /// <returns>An object used to represent the status of an asynchronous operation.</returns>
        public IAsyncResult BeginDeleteDirectory(string remotePath, AsyncCallback callback, object state)
        {
            FileSystemPath.ValidateRemotePath(remotePath, "remotePath");
            return this.BeginMethod(callback, state, FileSystemMethods.DeleteDirectoryMethod, remotePath, false, null);
        }

        /// <summary>
        /// Begins an asynchronous call to delete the specified directory on the file system using OnDeleteDirectoryCompleted as default completion method.
        /// </summary>
        /// <param name="remotePath">The path of the directory to delete.</param>
        /// <param name="state">A user-provided object that distinguishes this particular asynchronous request from other requests.</param>
        /// <returns>An object used to represent the status of an asynchronous operation.</returns>
        public IAsyncResult BeginDeleteDirectory(string remotePath, object state)
        {
            return this.BeginDeleteDirectory(remotePath, new AsyncCallback(this.OnDeleteDirectoryCompleted), state);
        }

        /// <summary>
        /// Begins an asynchronous call to delete the specified directory on the file system using OnDeleteDirectoryCompleted as default completion method.
        /// </summary>
        /// <param name="remotePath">The path of the directory to delete.</param>
        /// <returns>An object used to represent the status of an asynchronous operation.</returns>
        public IAsyncResult BeginDeleteDirectory(string remotePath)
        {
            return this.BeginDeleteDirectory(remotePath, new AsyncCallback(this.OnDeleteDirectoryCompleted), null);
        }

        /// <summary>
        ///  Completes a call to BeginDeleteDirectory.
        /// </summary>
        /// <param name="asyncResult">An object used to represent the status of an asynchronous operation.</param>
        public void EndDeleteDirectory(IAsyncResult asyncResult)
        {
            this.EndMethod(asyncResult, FileSystemMethods.DeleteDirectoryMethod);
        }
        #endregion.

        #region AsyncCreateDirectory
        /// <summary>
        /// Occurs after a BeginCreateDirectory call has been completed.
        /// </summary>
        [Description("Occurs after a BeginCreateDirectory call has been completed.")]
        public event EventHandler<AsyncMethodCompletedEventArgs> CreateDirectoryCompleted;

        /// <summary>
        /// Raises the CreateDirectoryCompleted event.
        /// </summary>
        /// <param name="asyncResult">An object used to represent the status of an asynchronous operation.</param>
        protected virtual void OnCreateDirectoryCompleted(IAsyncResult asyncResult)
        {
            if (this.CreateDirectoryCompleted != null)
            {
                if (m_syncObject != null)
                    m_syncObject.BeginInvoke(this.CreateDirectoryCompleted, new object[] { this, new AsyncMethodCompletedEventArgs(asyncResult) });
                else
                    this.CreateDirectoryCompleted(this, new AsyncMethodCompletedEventArgs(asyncResult));
            }
        }

        /// <summary>
        /// Begins an asynchronous call to create the specified directory.
        /// </summary>
        /// <param name="remotePath">The path of the directory to create.</param>
        /// <param name="callback">An optional asynchronous callback, to be called when the operation is complete.</param>
        /// <param name="state">A user-provided object that distinguishes this particular asynchronous request from other requests.</param>
        /// <returns>An object used to represent the status of an asynchronous operation.</returns>
        public IAsyncResult BeginCreateDirectory(string remotePath, AsyncCallback callback, object state)
        {
            FileSystemPath.ValidateRemotePath(remotePath, "remotePath");
            return this.BeginMethod(callback, state, FileSystemMethods.CreateDirectoryMethod, remotePath);
        }

        /// <summary>
        /// Begins an asynchronous call to create the specified directory using OnCreateDirectoryCompleted as default completion method.
        /// </summary>
        /// <param name="remotePath">The path of the directory to create.</param>
        /// <param name="state">A user-provided object that distinguishes this particular asynchronous request from other requests.</param>
        /// <returns>An object used to represent the status of an asynchronous operation.</returns>
        public IAsyncResult BeginCreateDirectory(string remotePath, object state)
        {
            return this.BeginCreateDirectory(remotePath, new AsyncCallback(this.OnCreateDirectoryCompleted), state);
        }

        /// <summary>
        /// Begins an asynchronous call to create the specified directory using OnCreateDirectoryCompleted as default completion method.
        /// </summary>
        /// <param name="remotePath">The path of the directory to create.</param>
        /// <returns>An object used to represent the status of an asynchronous operation.</returns>
        public IAsyncResult BeginCreateDirectory(string remotePath)
        {
            return this.BeginCreateDirectory(remotePath, new AsyncCallback(this.OnCreateDirectoryCompleted), null);
        }

        /// <summary>
        ///  Completes a call to BeginCreateDirectory.
        /// </summary>
        /// <param name="asyncResult">An object used to represent the status of an asynchronous operation.</param>
        public void EndCreateDirectory(IAsyncResult asyncResult)
        {
            this.EndMethod(asyncResult, FileSystemMethods.CreateDirectoryMethod);
        }
        #endregion

        #region AsyncSetCurrentDirectory
        /// <summary>
        /// Occurs after a BeginSetCurrentDirectory call has been completed.
        /// </summary>
        [Description("Occurs after a BeginSetCurrentDirectory call has been completed.")]
        public event EventHandler<AsyncMethodCompletedEventArgs> SetCurrentDirectoryCompleted;

        /// <summary>
        /// Raises the SetCurrentDirectoryCompleted event.
        /// </summary>
        /// <param name="asyncResult">An object used to represent the status of an asynchronous operation.</param>
        protected virtual void OnSetCurrentDirectoryCompleted(IAsyncResult asyncResult)
        {
            if (this.SetCurrentDirectoryCompleted != null)
            {
                if (m_syncObject != null)
                    m_syncObject.BeginInvoke(this.SetCurrentDirectoryCompleted, new object[] { this, new AsyncMethodCompletedEventArgs(asyncResult) });
                else
                    this.SetCurrentDirectoryCompleted(this, new AsyncMethodCompletedEventArgs(asyncResult));
            }
        }

        /// <summary>
        /// Begins an asynchronous call to change the current directory.
        /// </summary>
        /// <param name="remotePath">The new current directory.</param>
        /// <param name="callback">An optional asynchronous callback, to be called when the operation is complete.</param>
        /// <param name="state">A user-provided object that distinguishes this particular asynchronous request from other requests.</param>
        /// <returns>An object used to represent the status of an asynchronous operation.</returns>
        public IAsyncResult BeginSetCurrentDirectory(string remotePath, AsyncCallback callback, object state)
        {
            FileSystemPath.ValidateRemotePathCanBeEmpty(remotePath, "remotePath");
            return this.BeginMethod(callback, state, FileSystemMethods.SetCurrentDirectoryMethod, remotePath);
        }

        /// <summary>
        /// Begins an asynchronous call to change the current directory using OnSetCurrentDirectoryCompleted as default completion method.
        /// </summary>
        /// <param name="remotePath">The new current directory.</param>
        /// <param name="state">A user-provided object that distinguishes this particular asynchronous request from other requests.</param>
        /// <returns>An object used to represent the status of an asynchronous operation.</returns>
        public IAsyncResult BeginSetCurrentDirectory(string remotePath, object state)
        {
            return this.BeginSetCurrentDirectory(remotePath, new AsyncCallback(this.OnSetCurrentDirectoryCompleted), state);
        }

        /// <summary>
        /// Begins an asynchronous call to change the current directory using OnSetCurrentDirectoryCompleted as default completion method.
        /// </summary>
        /// <param name="remotePath">The new current directory.</param>
        /// <returns>An object used to represent the status of an asynchronous operation.</returns>
        public IAsyncResult BeginSetCurrentDirectory(string remotePath)
        {
            return this.BeginSetCurrentDirectory(remotePath, new AsyncCallback(this.OnSetCurrentDirectoryCompleted), null);
        }

        /// <summary>
        ///  Completes a call to BeginSetCurrentDirectory.
        /// </summary>
        /// <param name="asyncResult">An object used to represent the status of an asynchronous operation.</param>
        public void EndSetCurrentDirectory(IAsyncResult asyncResult)
        {
            this.EndMethod(asyncResult, FileSystemMethods.SetCurrentDirectoryMethod);
        }
        #endregion

        #region AsyncDeleteFile
        /// <summary>
        /// Occurs after a BeginDeleteFile call has been completed.
        /// </summary>
        [Description("Occurs after a BeginDeleteFile call has been completed.")]
        public event EventHandler<AsyncMethodCompletedEventArgs> DeleteFileCompleted;

        /// <summary>
        /// Raises the DeleteFileCompleted event.
        /// </summary>
        /// <param name="asyncResult">An object used to represent the status of an asynchronous operation.</param>
        protected virtual void OnDeleteFileCompleted(IAsyncResult asyncResult)
        {
            if (this.DeleteFileCompleted != null)
            {
                if (m_syncObject != null)
                    m_syncObject.BeginInvoke(this.DeleteFileCompleted, new object[] { this, new AsyncMethodCompletedEventArgs(asyncResult) });
                else
                    this.DeleteFileCompleted(this, new AsyncMethodCompletedEventArgs(asyncResult));
            }
        }

        /// <summary>
        /// Begins an asynchronous call to delete the specified file.
        /// </summary>
        /// <param name="remotePath">The path of the file to delete.</param>
        /// <param name="callback">An optional asynchronous callback, to be called when the operation is complete.</param>
        /// <param name="state">A user-provided object that distinguishes this particular asynchronous request from other requests.</param>
        /// <returns>An object used to represent the status of an asynchronous operation.</returns>
        public IAsyncResult BeginDeleteFile(string remotePath, AsyncCallback callback, object state)
        {
            FileSystemPath.ValidateRemotePath(remotePath, "remotePath");
            return this.BeginMethod(callback, state, FileSystemMethods.DeleteFileMethod, remotePath);
        }

        /// <summary>
        /// Begins an asynchronous call to delete the specified file using OnDeleteFileCompleted as default completion method.
        /// </summary>
        /// <param name="remotePath">The path of the file to delete.</param>
        /// <param name="state">A user-provided object that distinguishes this particular asynchronous request from other requests.</param>
        /// <returns>An object used to represent the status of an asynchronous operation.</returns>
        public IAsyncResult BeginDeleteFile(string remotePath, object state)
        {
            return this.BeginDeleteFile(remotePath, new AsyncCallback(this.OnDeleteFileCompleted), state);
        }

        /// <summary>
        /// Begins an asynchronous call to delete the specified file using OnDeleteFileCompleted as default completion method.
        /// </summary>
        /// <param name="remotePath">The path of the file to delete.</param>
        /// <returns>An object used to represent the status of an asynchronous operation.</returns>
        public IAsyncResult BeginDeleteFile(string remotePath)
        {
            return this.BeginDeleteFile(remotePath, new AsyncCallback(this.OnDeleteFileCompleted), null);
        }

        /// <summary>
        ///  Completes a call to BeginDeleteFile.
        /// </summary>
        /// <param name="asyncResult">An object used to represent the status of an asynchronous operation.</param>
        public void EndDeleteFile(IAsyncResult asyncResult)
        {
            this.EndMethod(asyncResult, FileSystemMethods.DeleteFileMethod);
        }
        #endregion

        #region AsyncDirectoryExists
        /// <summary>
        /// Occurs after a BeginDirectoryExists call has been completed.
        /// </summary>
        [Description("Occurs after a BeginDirectoryExists call has been completed.")]
        public event EventHandler<AsyncMethodCompletedEventArgs> DirectoryExistsCompleted;

        /// <summary>
        /// Raises the DirectoryExistsCompleted event.
        /// </summary>
        /// <param name="asyncResult">An object used to represent the status of an asynchronous operation.</param>
        protected virtual void OnDirectoryExistsCompleted(IAsyncResult asyncResult)
        {
            if (this.DirectoryExistsCompleted != null)
            {
                if (m_syncObject != null)
                    m_syncObject.BeginInvoke(this.DirectoryExistsCompleted, new object[] { this, new AsyncMethodCompletedEventArgs(asyncResult) });
                else
                    this.DirectoryExistsCompleted(this, new AsyncMethodCompletedEventArgs(asyncResult));
            }
        }

        /// <summary>
        /// Begins an asynchronous call to check whether the specified directory exists.
        /// </summary>
        /// <param name="remotePath">The directory path.</param>
        /// <param name="callback">An optional asynchronous callback, to be called when the operation is complete.</param>
        /// <param name="state">A user-provided object that distinguishes this particular asynchronous request from other requests.</param>
        /// <returns>An object used to represent the status of an asynchronous operation.</returns>
        public IAsyncResult BeginDirectoryExists(string remotePath, AsyncCallback callback, object state)
        {
            FileSystemPath.ValidateRemotePath(remotePath, "remotePath");
            return this.BeginMethod(callback, state, FileSystemMethods.DirectoryExistsMethod, remotePath);
        }

        /// <summary>
        /// Begins an asynchronous call to check whether the specified directory exists using OnDirectoryExistsCompleted as default completion method.
        /// </summary>
        /// <param name="remotePath">The directory path.</param>
        /// <param name="state">A user-provided object that distinguishes this particular asynchronous request from other requests.</param>
        /// <returns>An object used to represent the status of an asynchronous operation.</returns>
        public IAsyncResult BeginDirectoryExists(string remotePath, object state)
        {
            return this.BeginDirectoryExists(remotePath, new AsyncCallback(this.OnDirectoryExistsCompleted), state);
        }

        /// <summary>
        /// Begins an asynchronous call to check whether the specified directory exists using OnDirectoryExistsCompleted as default completion method.
        /// </summary>
        /// <param name="remotePath">The directory path.</param>
        /// <returns>An object used to represent the status of an asynchronous operation.</returns>
        public IAsyncResult BeginDirectoryExists(string remotePath)
        {
            return this.BeginDirectoryExists(remotePath, new AsyncCallback(this.OnDirectoryExistsCompleted), null);
        }

        /// <summary>
        ///  Completes a call to BeginDirectoryExists.
        /// </summary>
        /// <param name="asyncResult">An object used to represent the status of an asynchronous operation.</param>
        /// <returns>true if the directory exists; otherwise false.</returns>
        public bool EndDirectoryExists(IAsyncResult asyncResult)
        {
            return (bool)this.EndMethod(asyncResult, FileSystemMethods.DirectoryExistsMethod);
        }
        #endregion

        #region AsyncFileExists
        /// <summary>
        /// Occurs after a BeginFileExists call has been completed.
        /// </summary>
        [Description("Occurs after a BeginFileExists call has been completed.")]
        public event EventHandler<AsyncMethodCompletedEventArgs> FileExistsCompleted;

        /// <summary>
        /// Raises the FileExistsCompleted event.
        /// </summary>
        /// <param name="asyncResult">An object used to represent the status of an asynchronous operation.</param>
        protected virtual void OnFileExistsCompleted(IAsyncResult asyncResult)
        {
            if (this.FileExistsCompleted != null)
            {
                if (m_syncObject != null)
                    m_syncObject.BeginInvoke(this.FileExistsCompleted, new object[] { this, new AsyncMethodCompletedEventArgs(asyncResult) });
                else
                    this.FileExistsCompleted(this, new AsyncMethodCompletedEventArgs(asyncResult));
            }
        }

        /// <summary>
        /// Begins an asynchronous call to check whether the specified file exists.
        /// </summary>
        /// <param name="remotePath">The file path.</param>
        /// <param name="callback">An optional asynchronous callback, to be called when the operation is complete.</param>
        /// <param name="state">A user-provided object that distinguishes this particular asynchronous request from other requests.</param>
        /// <returns>An object used to represent the status of an asynchronous operation.</returns>
        public IAsyncResult BeginFileExists(string remotePath, AsyncCallback callback, object state)
        {
            FileSystemPath.ValidateRemotePath(remotePath, "remotePath");
            return this.BeginMethod(callback, state, FileSystemMethods.FileExistsMethod, remotePath);
        }

        /// <summary>
        /// Begins an asynchronous call to check whether the specified file exists using OnFileExistsCompleted as default completion method.
        /// </summary>
        /// <param name="remotePath">The file path.</param>
        /// <param name="state">A user-provided object that distinguishes this particular asynchronous request from other requests.</param>
        /// <returns>An object used to represent the status of an asynchronous operation.</returns>
        public IAsyncResult BeginFileExists(string remotePath, object state)
        {
            return this.BeginFileExists(remotePath, new AsyncCallback(this.OnFileExistsCompleted), state);
        }

        /// <summary>
        /// Begins an asynchronous call to check whether the specified file exists using OnFileExistsCompleted as default completion method.
        /// </summary>
        /// <param name="remotePath">The file path.</param>
        /// <returns>An object used to represent the status of an asynchronous operation.</returns>
        public IAsyncResult BeginFileExists(string remotePath)
        {
            return this.BeginFileExists(remotePath, new AsyncCallback(this.OnFileExistsCompleted), null);
        }

        /// <summary>
        ///  Completes a call to BeginFileExists.
        /// </summary>
        /// <param name="asyncResult">An object used to represent the status of an asynchronous operation.</param>
        /// <returns>true if the file exists; otherwise false.</returns>
        public bool EndFileExists(IAsyncResult asyncResult)
        {
            return (bool)this.EndMethod(asyncResult, FileSystemMethods.FileExistsMethod);
        }
        #endregion

        #region AsyncGetLastWriteTime
        /// <summary>
        /// Occurs after a BeginGetLastWriteTime call has been completed.
        /// </summary>
        [Description("Occurs after a BeginGetLastWriteTime call has been completed.")]
        public event EventHandler<AsyncMethodCompletedEventArgs> GetLastWriteTimeCompleted;

        /// <summary>
        /// Raises the GetLastWriteTimeCompleted event.
        /// </summary>
        /// <param name="asyncResult">An object used to represent the status of an asynchronous operation.</param>
        protected virtual void OnGetLastWriteTimeCompleted(IAsyncResult asyncResult)
        {
            if (this.GetLastWriteTimeCompleted != null)
            {
                if (m_syncObject != null)
                    m_syncObject.BeginInvoke(this.GetLastWriteTimeCompleted, new object[] { this, new AsyncMethodCompletedEventArgs(asyncResult) });
                else
                    this.GetLastWriteTimeCompleted(this, new AsyncMethodCompletedEventArgs(asyncResult));
            }
        }

        /// <summary>
        /// Begins an asynchronous call to retrieve the last write time of the specified file.
        /// </summary>
        /// <param name="remotePath">The file path.</param>
        /// <param name="callback">An optional asynchronous callback, to be called when the operation is complete.</param>
        /// <param name="state">A user-provided object that distinguishes this particular asynchronous request from other requests.</param>
        /// <returns>An object used to represent the status of an asynchronous operation.</returns>
        public IAsyncResult BeginGetLastWriteTime(string remotePath, AsyncCallback callback, object state)
        {
            FileSystemPath.ValidateRemotePath(remotePath, "remotePath");
            return this.BeginMethod(callback, state, FileSystemMethods.GetLastWriteTimeMethod, remotePath);
        }

        /// <summary>
        /// Begins an asynchronous call to retrieve the last write time of the specified file using OnGetLastWriteTimeCompleted as default completion method.
        /// </summary>
        /// <param name="remotePath">The file path.</param>
        /// <param name="state">A user-provided object that distinguishes this particular asynchronous request from other requests.</param>
        /// <returns>An object used to represent the status of an asynchronous operation.</returns>
        public IAsyncResult BeginGetLastWriteTime(string remotePath, object state)
        {
            return this.BeginGetLastWriteTime(remotePath, new AsyncCallback(this.OnGetLastWriteTimeCompleted), state);
        }

        /// <summary>
        /// Begins an asynchronous call to retrieve the last write time of the specified file using OnGetLastWriteTimeCompleted as default completion method.
        /// </summary>
        /// <param name="remotePath">The file path.</param>
        /// <returns>An object used to represent the status of an asynchronous operation.</returns>
        public IAsyncResult BeginGetLastWriteTime(string remotePath)
        {
            return this.BeginGetLastWriteTime(remotePath, new AsyncCallback(this.OnGetLastWriteTimeCompleted), null);
        }

        /// <summary>
        ///  Completes a call to BeginGetLastWriteTime.
        /// </summary>
        /// <param name="asyncResult">An object used to represent the status of an asynchronous operation.</param>
        /// <returns>The last write time of the file.</returns>
        public DateTime EndGetLastWriteTime(IAsyncResult asyncResult)
        {
            return (DateTime)this.EndMethod(asyncResult, FileSystemMethods.GetLastWriteTimeMethod);
        }
        #endregion

        #region AsyncGetFileLength
        /// <summary>
        /// Occurs after a BeginGetFileLength call has been completed.
        /// </summary>
        [Description("Occurs after a BeginGetFileLength call has been completed.")]
        public event EventHandler<AsyncMethodCompletedEventArgs> GetFileLengthCompleted;

        /// <summary>
        /// Raises the GetFileLengthCompleted event.
        /// </summary>
        /// <param name="asyncResult">An object used to represent the status of an asynchronous operation.</param>
        protected virtual void OnGetFileLengthCompleted(IAsyncResult asyncResult)
        {
            if (this.GetFileLengthCompleted != null)
            {
                if (m_syncObject != null)
                    m_syncObject.BeginInvoke(this.GetFileLengthCompleted, new object[] { this, new AsyncMethodCompletedEventArgs(asyncResult) });
                else
                    this.GetFileLengthCompleted(this, new AsyncMethodCompletedEventArgs(asyncResult));
            }
        }

        /// <summary>
        /// Begins an asynchronous call to retrieve the length of the specified file.
        /// </summary>
        /// <param name="remotePath">The file path.</param>
        /// <param name="callback">An optional asynchronous callback, to be called when the operation is complete.</param>
        /// <param name="state">A user-provided object that distinguishes this particular asynchronous request from other requests.</param>
        /// <returns>An object used to represent the status of an asynchronous operation.</returns>
        public IAsyncResult BeginGetFileLength(string remotePath, AsyncCallback callback, object state)
        {
            FileSystemPath.ValidateRemotePath(remotePath, "remotePath");
            return this.BeginMethod(callback, state, FileSystemMethods.GetFileLengthMethod, remotePath);
        }

        /// <summary>
        /// Begins an asynchronous call to retrieve the length of the specified file using OnGetFileLengthCompleted as default completion method.
        /// </summary>
        /// <param name="remotePath">The file path.</param>
        /// <param name="state">A user-provided object that distinguishes this particular asynchronous request from other requests.</param>
        /// <returns>An object used to represent the status of an asynchronous operation.</returns>
        public IAsyncResult BeginGetFileLength(string remotePath, object state)
        {
            return this.BeginGetFileLength(remotePath, new AsyncCallback(this.OnGetFileLengthCompleted), state);
        }

        /// <summary>
        /// Begins an asynchronous call to retrieve the length of the specified file using OnGetFileLengthCompleted as default completion method.
        /// </summary>
        /// <param name="remotePath">The file path.</param>
        /// <returns>An object used to represent the status of an asynchronous operation.</returns>
        public IAsyncResult BeginGetFileLength(string remotePath)
        {
            return this.BeginGetFileLength(remotePath, new AsyncCallback(this.OnGetFileLengthCompleted), null);
        }

        /// <summary>
        ///  Completes a call to BeginGetFileLength.
        /// </summary>
        /// <param name="asyncResult">An object used to represent the status of an asynchronous operation.</param>
        /// <returns>The length of the file in bytes.</returns>
        public long EndGetFileLength(IAsyncResult asyncResult)
        {
            return (long)this.EndMethod(asyncResult, FileSystemMethods.GetFileLengthMethod);
        }
        #endregion

        #region AsyncGetFileInfo
        /// <summary>
        /// Occurs after a BeginGetFileInfo call has been completed.
        /// </summary>
        [Description("Occurs after a BeginGetFileInfo call has been completed.")]
        public event EventHandler<AsyncMethodCompletedEventArgs> GetFileInfoCompleted;

        /// <summary>
        /// Raises the GetFileInfoCompleted event.
        /// </summary>
        /// <param name="asyncResult">An object used to represent the status of an asynchronous operation.</param>
        protected virtual void OnGetFileInfoCompleted(IAsyncResult asyncResult)
        {
            if (this.GetFileInfoCompleted != null)
            {
                if (m_syncObject != null)
                    m_syncObject.BeginInvoke(this.GetFileInfoCompleted, new object[] { this, new AsyncMethodCompletedEventArgs(asyncResult) });
                else
                    this.GetFileInfoCompleted(this, new AsyncMethodCompletedEventArgs(asyncResult));
            }
        }

        /// <summary>
        /// Begins an asynchronous call to retrieve the information object of the specified file.
        /// </summary>
        /// <param name="remotePath">The file path.</param>
        /// <param name="callback">An optional asynchronous callback, to be called when the operation is complete.</param>
        /// <param name="state">A user-provided object that distinguishes this particular asynchronous request from other requests.</param>
        /// <returns>An object used to represent the status of an asynchronous operation.</returns>
        public IAsyncResult BeginGetFileInfo(string remotePath, AsyncCallback callback, object state)
        {
            FileSystemPath.ValidateRemotePath(remotePath, "remotePath");
            return this.BeginMethod(callback, state, FileSystemMethods.GetFileInfoMethod, remotePath);
        }

        /// <summary>
        /// Begins an asynchronous call to retrieve the information object of the specified file using OnGetFileInfoCompleted as default completion method.
        /// </summary>
        /// <param name="remotePath">The file path.</param>
        /// <param name="state">A user-provided object that distinguishes this particular asynchronous request from other requests.</param>
        /// <returns>An object used to represent the status of an asynchronous operation.</returns>
        public IAsyncResult BeginGetFileInfo(string remotePath, object state)
        {
            return this.BeginGetFileInfo(remotePath, new AsyncCallback(this.OnGetFileInfoCompleted), state);
        }

        /// <summary>
        /// Begins an asynchronous call to retrieve the information object of the specified file using OnGetFileInfoCompleted as default completion method.
        /// </summary>
        /// <param name="remotePath">The file path.</param>
        /// <returns>An object used to represent the status of an asynchronous operation.</returns>
        public IAsyncResult BeginGetFileInfo(string remotePath)
        {
            return this.BeginGetFileInfo(remotePath, new AsyncCallback(this.OnGetFileInfoCompleted), null);
        }

        /// <summary>
        ///  Completes a call to BeginGetFileInfo.
        /// </summary>
        /// <param name="asyncResult">An object used to represent the status of an asynchronous operation.</param>
        /// <returns>The file information object.</returns>
        public IFileInfo EndGetFileInfo(IAsyncResult asyncResult)
        {
            return (IFileInfo)this.EndMethod(asyncResult, FileSystemMethods.GetFileInfoMethod);
        }
        #endregion

        #region AsyncListDirectory
        /// <summary>
        /// Occurs after a BeginListDirectory call has been completed.
        /// </summary>
        [Description("Occurs after a BeginListDirectory call has been completed.")]
        public event EventHandler<AsyncMethodCompletedEventArgs> ListDirectoryCompleted;

        /// <summary>
        /// Raises the ListDirectoryCompleted event.
        /// </summary>
        /// <param name="asyncResult">An object used to represent the status of an asynchronous operation.</param>
        protected virtual void OnListDirectoryCompleted(IAsyncResult asyncResult)
        {
            if (this.ListDirectoryCompleted != null)
            {
                if (m_syncObject != null)
                    m_syncObject.BeginInvoke(this.ListDirectoryCompleted, new object[] { this, new AsyncMethodCompletedEventArgs(asyncResult) });
                else
                    this.ListDirectoryCompleted(this, new AsyncMethodCompletedEventArgs(asyncResult));
            }
        }

        /// <summary>
        /// Begins an asynchronous call to list the specified directory.
        /// </summary>
        /// <param name="path">The directory path or null to list the current directory.</param>
        /// <param name="callback">An optional asynchronous callback, to be called when the operation is complete.</param>
        /// <param name="state">A user-provided object that distinguishes this particular asynchronous request from other requests.</param>
        /// <returns>An object used to represent the status of an asynchronous operation.</returns>
        public IAsyncResult BeginListDirectory(string path, AsyncCallback callback, object state)
        {
            return this.BeginMethod(callback, state, FileSystemMethods.ListDirectoryMethod, path, null, false);
        }

        /// <summary>
        /// Begins an asynchronous call to list the specified directory using OnListDirectoryCompleted as default completion method.
        /// </summary>
        /// <param name="path">The directory path or null to list the current directory.</param>
        /// <param name="state">A user-provided object that distinguishes this particular asynchronous request from other requests.</param>
        /// <returns>An object used to represent the status of an asynchronous operation.</returns>
        public IAsyncResult BeginListDirectory(string path, object state)
        {
            return this.BeginListDirectory(path, new AsyncCallback(this.OnListDirectoryCompleted), state);
        }

        /// <summary>
        /// Begins an asynchronous call to list the specified directory using OnListDirectoryCompleted as default completion method.
        /// </summary>
        /// <param name="path">The directory path or null to list the current directory.</param>
        /// <returns>An object used to represent the status of an asynchronous operation.</returns>
        public IAsyncResult BeginListDirectory(string path)
        {
            return this.BeginListDirectory(path, new AsyncCallback(this.OnListDirectoryCompleted), null);
        }

        /// <summary>
        /// Begins an asynchronous call to list the current directory using OnListDirectoryCompleted as default completion method.
        /// </summary>
        /// <param name="state">A user-provided object that distinguishes this particular asynchronous request from other requests.</param>
        /// <returns>An object used to represent the status of an asynchronous operation.</returns>
        public IAsyncResult BeginListDirectory(object state)
        {
            return this.BeginListDirectory((string)null, new AsyncCallback(this.OnListDirectoryCompleted), state);
        }

        /// <summary>
        /// Begins an asynchronous call to list the current directory using OnListDirectoryCompleted as default completion method.
        /// </summary>
        /// <returns>An object used to represent the status of an asynchronous operation.</returns>
        public IAsyncResult BeginListDirectory()
        {
            return this.BeginListDirectory((string)null, new AsyncCallback(this.OnListDirectoryCompleted), null);
        }

        /// <summary>
        ///  Completes a call to BeginListDirectory.
        /// </summary>
        /// <param name="asyncResult">An object used to represent the status of an asynchronous operation.</param>
        /// <returns>The collection of file information objects.</returns>
        public IFileInfoCollection EndListDirectory(IAsyncResult asyncResult)
        {
            return (IFileInfoCollection)this.EndMethod(asyncResult, FileSystemMethods.ListDirectoryMethod);
        }
        #endregion

        #region AsyncListName
        /// <summary>
        /// Occurs after a BeginListName call has been completed.
        /// </summary>
        [Description("Occurs after a BeginListName call has been completed.")]
        public event EventHandler<AsyncMethodCompletedEventArgs> ListNameCompleted;

        /// <summary>
        /// Raises the ListNameCompleted event.
        /// </summary>
        /// <param name="asyncResult">An object used to represent the status of an asynchronous operation.</param>
        protected virtual void OnListNameCompleted(IAsyncResult asyncResult)
        {
            if (this.ListNameCompleted != null)
            {
                if (m_syncObject != null)
                    m_syncObject.BeginInvoke(this.ListNameCompleted, new object[] { this, new AsyncMethodCompletedEventArgs(asyncResult) });
                else
                    this.ListNameCompleted(this, new AsyncMethodCompletedEventArgs(asyncResult));
            }
        }

        /// <summary>
        /// Begins an asynchronous call to list the names in the specified directory.
        /// </summary>
        /// <param name="path">The directory path.</param>
        /// <param name="callback">An optional asynchronous callback, to be called when the operation is complete.</param>
        /// <param name="state">A user-provided object that distinguishes this particular asynchronous request from other requests.</param>
        /// <returns>An object used to represent the status of an asynchronous operation.</returns>
        public IAsyncResult BeginListName(string path, AsyncCallback callback, object state)
        {
            return this.BeginMethod(callback, state, FileSystemMethods.ListNameMethod, path);
        }

        /// <summary>
        /// Begins an asynchronous call to list the names in the specified directory using OnListNameCompleted as default completion method.
        /// </summary>
        /// <param name="path">The directory path.</param>
        /// <param name="state">A user-provided object that distinguishes this particular asynchronous request from other requests.</param>
        /// <returns>An object used to represent the status of an asynchronous operation.</returns>
        public IAsyncResult BeginListName(string path, object state)
        {
            return this.BeginListName(path, new AsyncCallback(this.OnListNameCompleted), state);
        }

        /// <summary>
        /// Begins an asynchronous call to list the names in the specified directory using OnListNameCompleted as default completion method.
        /// </summary>
        /// <param name="path">The directory path.</param>
        /// <returns>An object used to represent the status of an asynchronous operation.</returns>
        public IAsyncResult BeginListName(string path)
        {
            return this.BeginListName(path, new AsyncCallback(this.OnListNameCompleted), null);
        }

        /// <summary>
        ///  Completes a call to BeginListName.
        /// </summary>
        /// <param name="asyncResult">An object used to represent the status of an asynchronous operation.</param>
        /// <returns>The list of names.</returns>
        public string[] EndListName(IAsyncResult asyncResult)
        {
            return (string[])this.EndMethod(asyncResult, FileSystemMethods.ListNameMethod);
        }
        #endregion

        #region AsyncListRawName
        /// <summary>
        /// Occurs after a BeginListRawName call has been completed.
        /// </summary>
        [Description("Occurs after a BeginListRawName call has been completed.")]
        public event EventHandler<AsyncMethodCompletedEventArgs> ListRawNameCompleted;

        /// <summary>
        /// Raises the ListRawNameCompleted event.
        /// </summary>
        /// <param name="asyncResult">An object used to represent the status of an asynchronous operation.</param>
        protected virtual void OnListRawNameCompleted(IAsyncResult asyncResult)
        {
            if (this.ListRawNameCompleted != null)
            {
                if (m_syncObject != null)
                    m_syncObject.BeginInvoke(this.ListRawNameCompleted, new object[] { this, new AsyncMethodCompletedEventArgs(asyncResult) });
                else
                    this.ListRawNameCompleted(this, new AsyncMethodCompletedEventArgs(asyncResult));
            }
        }

        /// <summary>
        /// Begins an asynchronous call to list the raw names in the specified directory.
        /// </summary>
        /// <param name="path">The directory path.</param>
        /// <param name="callback">An optional asynchronous callback, to be called when the operation is complete.</param>
        /// <param name="state">A user-provided object that distinguishes this particular asynchronous request from other requests.</param>
        /// <returns>An object used to represent the status of an asynchronous operation.</returns>
        public IAsyncResult BeginListRawName(string path, AsyncCallback callback, object state)
        {
            return this.BeginMethod(callback, state, FileSystemMethods.ListRawNameMethod, path);
        }

        /// <summary>
        /// Begins an asynchronous call to list the raw names in the specified directory using OnListRawNameCompleted as default completion method.
        /// </summary>
        /// <param name="path">The directory path.</param>
        /// <param name="state">A user-provided object that distinguishes this particular asynchronous request from other requests.</param>
        /// <returns>An object used to represent the status of an asynchronous operation.</returns>
        public IAsyncResult BeginListRawName(string path, object state)
        {
            return this.BeginListRawName(path, new AsyncCallback(this.OnListRawNameCompleted), state);
        }

        /// <summary>
        /// Begins an asynchronous call to list the raw names in the specified directory using OnListRawNameCompleted as default completion method.
        /// </summary>
        /// <param name="path">The directory path.</param>
        /// <returns>An object used to represent the status of an asynchronous operation.</returns>
        public IAsyncResult BeginListRawName(string path)
        {
            return this.BeginListRawName(path, new AsyncCallback(this.OnListRawNameCompleted), null);
        }

        /// <summary>
        ///  Completes a call to BeginListRawName.
        /// </summary>
        /// <param name="asyncResult">An object used to represent the status of an asynchronous operation.</param>
        /// <returns>The list of raw names.</returns>
        public string[] EndListRawName(IAsyncResult asyncResult)
        {
            return (string[])this.EndMethod(asyncResult, FileSystemMethods.ListRawNameMethod);
        }
        #endregion

        #region AsyncRename
        /// <summary>
        /// Occurs after a BeginRename call has been completed.
        /// </summary>
        [Description("Occurs after a BeginRename call has been completed.")]
        public event EventHandler<AsyncMethodCompletedEventArgs> RenameCompleted;

        /// <summary>
        /// Raises the RenameCompleted event.
        /// </summary>
        /// <param name="asyncResult">An object used to represent the status of an asynchronous operation.</param>
        protected virtual void OnRenameCompleted(IAsyncResult asyncResult)
        {
            if (this.RenameCompleted != null)
            {
                if (m_syncObject != null)
                    m_syncObject.BeginInvoke(this.RenameCompleted, new object[] { this, new AsyncMethodCompletedEventArgs(asyncResult) });
                else
                    this.RenameCompleted(this, new AsyncMethodCompletedEventArgs(asyncResult));
            }
        }

        /// <summary>
        /// Begins an asynchronous call to rename a file or directory.
        /// </summary>
        /// <param name="fromPath">The current path.</param>
        /// <param name="toPath">The new path.</param>
        /// <param name="callback">An optional asynchronous callback, to be called when the operation is complete.</param>
        /// <param name="state">A user-provided object that distinguishes this particular asynchronous request from other requests.</param>
        /// <returns>An object used to represent the status of an asynchronous operation.</returns>
        public IAsyncResult BeginRename(string fromPath, string toPath, AsyncCallback callback, object state)
        {
            FileSystemPath.ValidateRemotePath(fromPath, "fromPath");
            FileSystemPath.ValidateRemotePath(toPath, "toPath");
            return this.BeginMethod(callback, state, FileSystemMethods.RenameMethod, fromPath, toPath);
        }

        /// <summary>
        /// Begins an asynchronous call to rename a file or directory using OnRenameCompleted as default completion method.
        /// </summary>
        /// <param name="fromPath">The current path.</param>
        /// <param name="toPath">The new path.</param>
        /// <param name="state">A user-provided object that distinguishes this particular asynchronous request from other requests.</param>
        /// <returns>An object used to represent the status of an asynchronous operation.</returns>
        public IAsyncResult BeginRename(string fromPath, string toPath, object state)
        {
            return this.BeginRename(fromPath, toPath, new AsyncCallback(this.OnRenameCompleted), state);
        }

        /// <summary>
        /// Begins an asynchronous call to rename a file or directory using OnRenameCompleted as default completion method.
        /// </summary>
        /// <param name="fromPath">The current path.</param>
        /// <param name="toPath">The new path.</param>
        /// <returns>An object used to represent the status of an asynchronous operation.</returns>
        public IAsyncResult BeginRename(string fromPath, string toPath)
        {
            return this.BeginRename(fromPath, toPath, new AsyncCallback(this.OnRenameCompleted), null);
        }

        /// <summary>
        ///  Completes a call to BeginRename.
        /// </summary>
        /// <param name="asyncResult">An object used to represent the status of an asynchronous operation.</param>
        public void EndRename(IAsyncResult asyncResult)
        {
            this.EndMethod(asyncResult, FileSystemMethods.RenameMethod);
        }
        #endregion

        #region AsyncSetLastWriteTime
        /// <summary>
        /// Occurs after a BeginSetLastWriteTime call has been completed.
        /// </summary>
        [Description("Occurs after a BeginSetLastWriteTime call has been completed.")]
        public event EventHandler<AsyncMethodCompletedEventArgs> SetLastWriteTimeCompleted;

        /// <summary>
        /// Raises the SetLastWriteTimeCompleted event.
        /// </summary>
        /// <param name="asyncResult">An object used to represent the status of an asynchronous operation.</param>
        protected virtual void OnSetLastWriteTimeCompleted(IAsyncResult asyncResult)
        {
            if (this.SetLastWriteTimeCompleted != null)
            {
                if (m_syncObject != null)
                    m_syncObject.BeginInvoke(this.SetLastWriteTimeCompleted, new object[] { this, new AsyncMethodCompletedEventArgs(asyncResult) });
                else
                    this.SetLastWriteTimeCompleted(this, new AsyncMethodCompletedEventArgs(asyncResult));
            }
        }

        /// <summary>
        /// Begins an asynchronous call to set the last write time of the specified file.
        /// </summary>
        /// <param name="remotePath">The file path.</param>
        /// <param name="newDateTime">The new last write time.</param>
        /// <param name="callback">An optional asynchronous callback, to be called when the operation is complete.</param>
        /// <param name="state">A user-provided object that distinguishes this particular asynchronous request from other requests.</param>
        /// <returns>An object used to represent the status of an asynchronous operation.</returns>
        public IAsyncResult BeginSetLastWriteTime(string remotePath, DateTime newDateTime, AsyncCallback callback, object state)
        {
            FileSystemPath.ValidateRemotePath(remotePath, "remotePath");
            return this.BeginMethod(callback, state, FileSystemMethods.SetLastWriteTimeMethod, remotePath, newDateTime);
        }

        /// <summary>
        /// Begins an asynchronous call to set the last write time of the specified file using OnSetLastWriteTimeCompleted as default completion method.
        /// </summary>
        /// <param name="remotePath">The file path.</param>
        /// <param name="newDateTime">The new last write time.</param>
        /// <param name="state">A user-provided object that distinguishes this particular asynchronous request from other requests.</param>
        /// <returns>An object used to represent the status of an asynchronous operation.</returns>
        public IAsyncResult BeginSetLastWriteTime(string remotePath, DateTime newDateTime, object state)
        {
            return this.BeginSetLastWriteTime(remotePath, newDateTime, new AsyncCallback(this.OnSetLastWriteTimeCompleted), state);
        }

        /// <summary>
        /// Begins an asynchronous call to set the last write time of the specified file using OnSetLastWriteTimeCompleted as default completion method.
        /// </summary>
        /// <param name="remotePath">The file path.</param>
        /// <param name="newDateTime">The new last write time.</param>
        /// <returns>An object used to represent the status of an asynchronous operation.</returns>
        public IAsyncResult BeginSetLastWriteTime(string remotePath, DateTime newDateTime)
        {
            return this.BeginSetLastWriteTime(remotePath, newDateTime, new AsyncCallback(this.OnSetLastWriteTimeCompleted), null);
        }

        /// <summary>
        ///  Completes a call to BeginSetLastWriteTime.
        /// </summary>
        /// <param name="asyncResult">An object used to represent the status of an asynchronous operation.</param>
        public void EndSetLastWriteTime(IAsyncResult asyncResult)
        {
            this.EndMethod(asyncResult, FileSystemMethods.SetLastWriteTimeMethod);
        }
        #endregion

        /// <summary>
        /// Marks the beginning of the file transfer operation loop.
        /// </summary>
		protected void BeginLoop()
		{
			// Only the outermost BeginLoop replaces the statistics object. Nested operations, such
			// as a Synchronize that starts TransferFiles, therefore add to the same counters
			// instead of clearing them.
			if (m_LoopCount == 0)
				m_LastTransferStatistics = new FileSystemTransferStatistics();

            m_LoopState = LoopState.Processing;
			// The counter allows loops to nest. The state goes back to Ready only when the last
			// matching EndLoop runs, so a Cancel issued during a nested call still stops the outer
			// one.
			m_LoopCount++;
		}

        /// <summary>
        /// Marks the end of the file transfer operation loop.
        /// </summary>
		protected void EndLoop()
		{
			// Extra EndLoop calls at zero are ignored, so the count never goes negative.
			if (m_LoopCount > 0)
			{
				m_LoopCount--;
				if (m_LoopCount == 0)
					m_LoopState = LoopState.Ready;
			}
		}

        protected internal bool IsInLoop()
        {
            return m_LoopCount > 0;
        }

		/// <summary>
		/// Checks and ensure the specified directory on the file system exists.
		/// </summary>
		///<param name="directoryPath">The directory path on the file system.</param>
		protected virtual void EnsuresDirectoryCreated(string directoryPath)
		{
			// The path is rebuilt one segment at a time, and each prefix is created if it is
			// missing. An empty first segment still adds a separator, which keeps a rooted path
			// rooted. For example, with '/' as the separator, "/a/b" checks "/a" and then "/a/b".
			// Empty segments from doubled separators are never checked on their own.
			string[] directories = directoryPath.Split(DirectorySeparators);
			StringBuilder parentPath = new StringBuilder();

            foreach (string directory in directories)
			{
                parentPath.Append(directory);
                if (directory.Length > 0)
				{
                    string p = parentPath.ToString();
                    // Errors are ignored so that a directory created at the same moment by another
                    // worker, or one that already exists, does not stop the walk. A real failure
                    // will show up when the file is written.
                    try
                    {
                        if (!this.DirectoryExists(p))
                            this.CreateDirectory(p);
                    }
                    catch //Most likely, the directory already exists
                    {
                    }
				}
                // A separator is added after every segment, including the last one. The prefix
                // being checked never ends with a separator, because it is read before this
                // append.
                parentPath.Append(this.DirectorySeparators[0]);
			}
		}

        /// <summary>
        /// Checks for operation cancelation and throws FileOperationException if the operation have been cancelled.
        /// </summary>
        protected void CheckForCancelation()
        {
            if (this.IsCancelling())
                throw new FileOperationException("The operation was cancelled.", FileOperationExceptionStatus.OperationCancelled);
        }

        private enum LoopState { Ready, Processing, Cancelling }

        private LoopState m_LoopState = LoopState.Ready;
        private int m_LoopCount = 0;

		/// <summary>
		/// Deletes the specified directory and, if indicated, any subdirectories and files in the directory.
		/// </summary>
		/// <param name="path">The name of the directory to delete. Path is a path on the file system.</param>
		/// <param name="recursive">true to remove directories and files, specified and all subdirectories; otherwise, false. </param>
		public void DeleteDirectory(string path, bool recursive)
		{
			DeleteDirectory(path, recursive, true, (SearchCondition)null);
		}

		/// <summary>
		/// Deletes the specified directory and, if indicated, any subdirectories and files in the directory.
		/// </summary>
		/// <param name="path">The name of the directory to delete. Path is a path on the file system.</param>
		/// <param name="recursive">true to remove directories and files, specified and all subdirectories; otherwise, false. </param>
		/// <param name="searchCondition">The search condition to match or null to match any file.</param>
		public void DeleteDirectory(string path, bool recursive, SearchCondition searchCondition)
		{
			DeleteDirectory(path, recursive, true, searchCondition);
		}

		/// <summary>
		/// Deletes the specified directory and, if indicated, any subdirectories and files in the directory.
		/// </summary>
		/// <param name="path">The name of the directory to delete. Path is a path on the file system.</param>
		/// <param name="recursive">true to remove directories and files, specified and all subdirectories; otherwise, false. </param>
		/// <param name="searchPattern">The search pattern to match or null to match any file.</param>
		public void DeleteDirectory(string path, bool recursive, string searchPattern)
		{
			DeleteDirectory(path, recursive, true, searchPattern != null ? new NameSearchCondition(searchPattern) : null);
		}

		/// <summary>
		/// Deletes the specified directory and, if indicated, any subdirectories and files in the directory.
		/// </summary>
		/// <param name="path">The name of the directory to delete. Path is a path on the file system.</param>
		/// <param name="recursive">true to remove directories and files, specified and all subdirectories; otherwise, false. </param>
		/// <param name="deleteEmptyDirectory">When recursive is set to true, allows to not delete empty directories</param>
		/// <param name="searchCondition">The search condition to match or null to match any file.</param>
		public virtual void DeleteDirectory(string path, bool recursive, bool deleteEmptyDirectory, SearchCondition searchCondition)
		{
			DeleteDirectoryEx(path, recursive, deleteEmptyDirectory, searchCondition, false);
		}

		private void DeleteDirectoryEx(string path, bool recursive, bool deleteEmptyDirectory, SearchCondition searchCondition, bool updateStatistics)
		{
			this.ValidatePathCanBeEmpty(path, "path");

			string currentDirectory = null;
			// The current directory is saved only when a mode may change it. It is read anyway
			// when a relative path has to be resolved against it.
			if (this.ChangeDirectoryBeforeFileOperation || this.ChangeDirectoryBeforeListing)
				currentDirectory = this.GetCurrentDirectory();
			if (!this.IsPathRooted(path))
			{
				if (currentDirectory == null)
					currentDirectory = this.GetCurrentDirectory();
				path = this.CombinePath(currentDirectory, path);
			}

			this.BeginLoop();
			try
			{
				this.InternalDeleteDirectory(currentDirectory, path, recursive, deleteEmptyDirectory, searchCondition, updateStatistics);
			}
			catch
			{
				// On failure the code tries to put back the directory that was current before the
				// call. Any error from that restore is ignored.
				if (this.ChangeDirectoryBeforeFileOperation || this.ChangeDirectoryBeforeListing)
				{
					try { this.SetCurrentDirectory(currentDirectory); }
					catch { }
				}
				throw;
			}
			finally
			{
				this.EndLoop();
			}
		}

		private bool InternalDeleteDirectory(string oldCurrentDirectory, string path, bool recursive, bool deleteEmptyDirectory, SearchCondition searchCondition, bool updateStatistics)
		{
			bool sameDirectoryAsBefore = false;
			int items = 0;
			IFileInfoCollection files;
			if (this.ChangeDirectoryBeforeListing || this.ChangeDirectoryBeforeFileOperation)
			{
				this.SetCurrentDirectory(path);
				files = this.ListDirectory(searchCondition, recursive);
			}
			else
				files = this.ListDirectory(path, searchCondition, recursive);

			foreach (IFileInfo rf in files)
			{
				this.CheckForCancelation();

				string p = this.CombinePath(path, rf.Name);
				if (rf.IsDirectory)
				{
					// During synchronization a handler may veto a change. A vetoed subdirectory is
					// neither entered nor counted, so its parent is kept as well.
					if (recursive && (!updateStatistics || !FileSystem.OnSyncApplyingChange(SyncChangeType.Delete, null, this, null, rf)))
					{
						// A subdirectory counts as deleted only when its own recursive call
						// removed it completely.
						if (InternalDeleteDirectory(path, p, true, deleteEmptyDirectory, searchCondition, updateStatistics))
							items++;
						if (updateStatistics)
							FileSystem.OnSyncAppliedChange(SyncChangeType.Delete, null, this, null, rf);
					}
				}
				else if (!updateStatistics || !FileSystem.OnSyncApplyingChange(SyncChangeType.Delete, null, this, null, rf))
				{
					FileSystemProgressEventArgs de = new FileSystemProgressEventArgs(null, TransferState.DeletingFile, 0, 0, this, p, rf, null, null, null, null, 0, 0, 0, null);
					this.OnProgress(de);
					if (!de.Skip)
					{
						// When the file system works relative to its current directory, the
						// listing step has already changed into the directory being deleted, so
						// the bare name is enough.
						if (this.ChangeDirectoryBeforeFileOperation || this.ChangeDirectoryBeforeListing)
							this.DeleteFile(rf.Name);
						else
							this.DeleteFile(rf);
						items++;
						if (updateStatistics)
							FileSystem.OnSyncAppliedChange(SyncChangeType.Delete, null, this, null, rf);
					}
				}
			}
			// UnfilteredCount includes entries that the search condition filtered out. So a
			// directory is removed only when everything in it was deleted. A directory that still
			// holds unmatched files, or skipped items, is kept, and in that case the parent is not
			// emptied either.
			bool allDeleted = items == files.UnfilteredCount;
			if (allDeleted)
			{
				if (deleteEmptyDirectory)
				{
					FileSystemProgressEventArgs fe = new FileSystemProgressEventArgs(null, TransferState.DeletingDirectory, 0, 0, this, path, null, null, null, null, null, 0, 0, 0, null);
					this.OnProgress(fe);
					// Skipping the directory event clears allDeleted. This way the caller's count
					// stays short and the parent directory is kept too.
					if (!fe.Skip)
					{
						if (this.ChangeDirectoryBeforeFileOperation || this.ChangeDirectoryBeforeListing)
						{
							// A directory cannot be removed while it is the current directory. The
							// code moves to the parent first and deletes the directory by its last
							// path segment.
							string np = this.GetDirectoryName(path);
							this.SetCurrentDirectory(np);
							// If the parent is the directory the caller started from, there is
							// nothing to restore afterwards.
							sameDirectoryAsBefore = np == oldCurrentDirectory;
							DeleteDirectory(this.GetFileName(path));
						}
						else
							this.DeleteDirectory(path);
					}
					else
						allDeleted = false;
				}
			}
			// The caller's directory is restored after each level, so that the next sibling is
			// resolved against the right current directory.
			if (!sameDirectoryAsBefore && oldCurrentDirectory != null)
			{
				if (this.ChangeDirectoryBeforeFileOperation || this.ChangeDirectoryBeforeListing)
					this.SetCurrentDirectory(oldCurrentDirectory);
			}
			return allDeleted;
		}

		/// <summary>
		/// Creates a new directory on the file system using a specified source directory.
		/// </summary>
		/// <param name="sourceDirectory">The source directory as a file information object.</param>
		///<param name="path">The target directory path to create on the file system.</param>
		protected virtual void CreateDirectory(IFileInfo sourceDirectory, string path)
		{
			this.CreateDirectory(path);
		}

		/// <summary>
		/// Retrieves the size for the specified directory.
		/// </summary>
		/// <param name="directoryPath">The directory path on the file system read.</param>
		/// <returns>The size of all files in the specified directory.</returns>
		public long GetDirectorySize(string directoryPath)
		{
			return GetDirectorySize(directoryPath, true, (SearchCondition)null);
		}

		/// <summary>
		/// Retrieves the size for the specified directory.
		/// </summary>
		/// <param name="directoryPath">The directory path on the file system read.</param>
		/// <param name="recursive">true to retrieve the size recursively; otherwise false.</param>
		/// <returns>The size of all files in the specified directory.</returns>
		public virtual long GetDirectorySize(string directoryPath, bool recursive)
		{
			return GetDirectorySize(directoryPath, recursive, (SearchCondition)null);
		}

		/// <summary>
		/// Retrieves the size for the specified directory.
		/// </summary>
		/// <param name="directoryPath">The directory path on the file system read.</param>
		/// <param name="recursive">true to retrieve the size recursively; otherwise false.</param>
		/// <param name="searchPattern">The search pattern to match or null to match any file.</param>
		/// <returns>The size of all files in the specified directory.</returns>
		public virtual long GetDirectorySize(string directoryPath, bool recursive, string searchPattern)
		{
			return GetDirectorySize(directoryPath, recursive, searchPattern != null ? new NameSearchCondition(searchPattern) : null);
		}

		/// <summary>
		/// Retrieves the size for the specified directory.
		/// </summary>
		/// <param name="directoryPath">The directory path on the file system read.</param>
		/// <param name="recursive">true to retrieve the size recursively; otherwise false.</param>
		/// <param name="searchConditions">The search condition to match or null to match any file.</param>
		/// <returns>The size of all files in the specified directory.</returns>
		public virtual long GetDirectorySize(string directoryPath, bool recursive, SearchCondition searchConditions)
		{
			this.ValidatePathCanBeEmpty(directoryPath, "directoryPath");

			string currentDirectory = null;
			if (this.ChangeDirectoryBeforeFileOperation || this.ChangeDirectoryBeforeListing)
				currentDirectory = this.GetCurrentDirectory();
			if (!this.IsPathRooted(directoryPath))
			{
				if (currentDirectory == null)
					currentDirectory = this.GetCurrentDirectory();
				directoryPath = this.CombinePath(currentDirectory, directoryPath);
			}

			this.BeginLoop();
			try
			{
				return InternalGetDirectorySize(directoryPath, recursive, searchConditions);
			}
			finally
			{
				// The listing may have changed into subdirectories, so the original directory is
				// restored even when the size walk throws.
				if (ChangeDirectoryBeforeListing)
					SetCurrentDirectory(currentDirectory);
				this.EndLoop();
			}
		}

		private long InternalGetDirectorySize(string path, bool recursive, SearchCondition searchCondition)
		{
			IFileInfoCollection files;
			if (this.ChangeDirectoryBeforeListing)
			{
				this.SetCurrentDirectory(path);
				files = this.ListDirectory(searchCondition, recursive);
			}
			else
				files = this.ListDirectory(path, searchCondition, recursive);

			long length = 0;
			foreach (IFileInfo f in files)
			{
				this.CheckForCancelation();

				string p = this.CombinePath(path, f.Name);
				// Only files add to the total. Directories are entered only when recursive is set,
				// and links and other entries add nothing.
				if (f.IsFile)
					length += f.Length;
				else if (recursive && f.IsDirectory)
					length += InternalGetDirectorySize(p, true, searchCondition);
			}
			return length;
		}

		/// <summary>
		/// Transfers data from the specified source file to the specified destination stream.
		/// </summary>
		/// <param name="sourceFile">Source file information object from a remote file system.</param>
		/// <param name="destinationFileSystem">The file system where transfer data.</param>
		/// <param name="destFile">The destination file information object.</param>
		/// <param name="destinationStream">The destination stream.</param>
		/// <returns>Number of bytes transfered.</returns>
		public virtual long TransferDataFromFileToStream(IFileInfo sourceFile, IFileSystem destinationFileSystem, IFileInfo destFile, Stream destinationStream)
		{
			return TransferDataFromFileToStream(sourceFile, destinationFileSystem, destFile, destinationStream, false, 0);
		}

		/// <summary>
		/// Transfers data from the specified stream to the specified destination file. 
		/// </summary>
		/// <param name="source">Source stream.</param>
		/// <param name="destinationFilePath">The destination file path.</param>
		/// <returns>Number of bytes transfered.</returns>
		public long TransferDataFromStreamToFile(Stream source, string destinationFilePath)
		{
			IFileInfo destFile = CreateFileInfo(destinationFilePath, FileAttributes.Normal, 0, DefaultFileDateTime);
			return TransferDataFromStreamToFile(null, null, source, destFile);
		}

        public virtual void DeleteFile(IFileInfo fileInfo)
        {
            this.DeleteFile(fileInfo.FullName);
        }

    #region Synchronous methods
		/// <summary>
		/// Copies the specified file to the specified target file system.
		/// </summary>
		/// <param name="sourceFile">Source file to read from the file-system.</param>
		/// <param name="destinationFileSystem">The file system to copy the source file to.</param>
		/// <param name="destinationFileName">The target file path in the destination file system.</param>
		/// <returns>Number of bytes transfered.</returns>
        public virtual long CopyTo(IFileInfo sourceFile, FileSystem destinationFileSystem, string destinationFileName)
		{
			IFileInfo destFile = destinationFileSystem.CreateFileInfo(destinationFileName, FileAttributes.Normal, 0, DefaultFileDateTime);
			return this.CopyTo(sourceFile, destinationFileSystem, destFile);
		}

		/// <summary>
		/// Copies the specified file to the specified target file system.
		/// </summary>
        /// <param name="sourceFilePath">The source file path string.</param>
        /// <param name="sourceFileSize">Size in bytes of the source file.</param>
		/// <param name="destinationFileSystem">The file system to copy the source file to.</param>
		/// <param name="destinationFile">The output information object for the destination target file path in the destination file system.</param>
		/// <returns>Number of bytes transfered.</returns>
        public virtual long CopyTo(string sourceFilePath, long sourceFileSize, FileSystem destinationFileSystem, IFileInfo destinationFile)
		{
            IFileInfo sourceFile = this.CreateFileInfo(sourceFilePath, FileAttributes.Normal, sourceFileSize, DefaultFileDateTime);
			return this.CopyTo(sourceFile, destinationFileSystem, destinationFile);
		}

		/// <summary>
		/// Copies the specified file to the specified target file system.
		/// </summary>
        /// <param name="sourceFilePath">The source file path string.</param>
        /// <param name="sourceFileSize">Size in bytes of the source file.</param>
		/// <param name="destinationFileSystem">The file system to copy the source file to.</param>
		/// <param name="destinationFilePath">The target file path in the destination file system.</param>
		/// <returns>Number of bytes transfered.</returns>
        public virtual long CopyTo(string sourceFilePath, long sourceFileSize, FileSystem destinationFileSystem, string destinationFilePath)
		{
            IFileInfo sourceFile = this.CreateFileInfo(sourceFilePath, FileAttributes.Normal, sourceFileSize, DefaultFileDateTime);
            IFileInfo destinationFile = destinationFileSystem.CreateFileInfo(destinationFilePath, FileAttributes.Normal, 0, DefaultFileDateTime);
			return CopyTo(sourceFile, destinationFileSystem, destinationFile);
		}

		/// <summary>
		/// Copies the specified file to the specified target file system.
		/// </summary>
        /// <param name="sourceFile">Source file to read from the file-system. If null, the equivalent file information object is created from sourceFilePath and sourceFileSize parameters.</param>
        /// <param name="sourceFilePath">The source file path string.</param>
        /// <param name="sourceFileSize">Size in bytes of the source file.</param>
		/// <param name="destinationFileSystem">The file system to copy the source file to.</param>
		/// <param name="destinationFilePath">The target file path in the destination file system.</param>
		/// <returns>Number of bytes transfered.</returns>
        public virtual long CopyTo(IFileInfo sourceFile, string sourceFilePath, long sourceFileSize, FileSystem destinationFileSystem, string destinationFilePath)
		{
            if (sourceFile == null)
                sourceFile = this.CreateFileInfo(sourceFilePath, FileAttributes.Normal, sourceFileSize, DefaultFileDateTime);
            IFileInfo destinationFile = destinationFileSystem.CreateFileInfo(destinationFilePath, FileAttributes.Normal, 0, DefaultFileDateTime);
            return this.CopyTo(sourceFile, destinationFileSystem, destinationFile);
		}

		/// <summary>
		/// Copies the specified file to the specified target file system.
		/// </summary>
        /// <param name="sourceFile">Source file to read from the file-system. If null, the equivalent file information object is created from sourceFilePath and sourceFileSize parameters.</param>
        /// <param name="sourceFilePath">The source file path string.</param>
        /// <param name="sourceFileSize">Size in bytes of the source file.</param>
		/// <param name="destinationFileSystem">The file system to copy the source file to.</param>
		/// <param name="destinationFilePath">The target file path in the destination file system.</param>
        /// <param name="sourceOffset">Source file data transfer start offset in bytes.</param>
        /// <param name="destinationOffset">Destination file data transfer start offset in bytes.</param>
		/// <returns>Number of bytes transfered.</returns>
        public virtual long CopyTo(IFileInfo sourceFile, string sourceFilePath, long sourceFileSize, FileSystem destinationFileSystem, string destinationFilePath, long sourceOffset, long destinationOffset)
		{
            if (sourceFile == null)
                sourceFile = this.CreateFileInfo(sourceFilePath, FileAttributes.Normal, sourceFileSize, DefaultFileDateTime);
            IFileInfo destinationFile = destinationFileSystem.CreateFileInfo(destinationFilePath, FileAttributes.Normal, 0, DefaultFileDateTime);
            return this.CopyTo(sourceFile, destinationFileSystem, destinationFile, sourceOffset, destinationOffset);
		}

		/// <summary>
		/// Copies the specified file to the specified target file system.
		/// </summary>
		/// <param name="sourceFilePath">The source file path in the source file system.</param>
		/// <param name="destinationFileSystem">The file system to copy the source file to.</param>
		/// <param name="destinationFilePath">The target file path in the destination file system.</param>
		/// <returns>Number of bytes transfered.</returns>
        public virtual long CopyTo(string sourceFilePath, FileSystem destinationFileSystem, string destinationFilePath)
		{
			IFileInfo sourceFile = this.CreateFileInfo(sourceFilePath, FileAttributes.Normal, 0, DefaultFileDateTime);
			IFileInfo destinationFile = destinationFileSystem.CreateFileInfo(destinationFilePath, FileAttributes.Normal, 0, DefaultFileDateTime);
			return this.CopyTo(sourceFile, destinationFileSystem, destinationFile);
		}

		/// <summary>
		/// Copies the specified file to the specified target file system.
		/// </summary>
		/// <param name="sourceFile">Source file to read from the file-system.</param>
		/// <param name="destinationFileSystem">The file system to copy the source file to.</param>
		/// <param name="destinationFile">The target file path in the destination file system.</param>
		/// <returns>Number of bytes transfered.</returns>
        public virtual long CopyTo(IFileInfo sourceFile, FileSystem destinationFileSystem, IFileInfo destinationFile)
		{
			return this.CopyTo(sourceFile, destinationFileSystem, destinationFile, 0, 0);
		}

        /// <summary>
        /// Copies the specified file to the specified target file system.
        /// </summary>
        /// <param name="sourceFile">Source file to read from the file-system.</param>
        /// <param name="destinationFileSystem">The file system to copy the source file to.</param>
        /// <param name="destinationFile">The target file path in the destination file system.</param>
        /// <param name="sourceOffset">Source file data transfer start offset in bytes.</param>
        /// <param name="destinationOffset">Destination file data transfer start offset in bytes.</param>
        /// <returns>Number of bytes transfered.</returns>
        public virtual long CopyTo(IFileInfo sourceFile, FileSystem destinationFileSystem, IFileInfo destinationFile, long sourceOffset, long destinationOffset)
		{
			int equalRetryCount = 0;

			// The progress events are raised on both file systems in a fixed order: the start
			// events before any data moves, and the completion events after it. A Skip from either
			// start event returns -1 before anything is transferred. Callers such as the transfer
			// threads treat -1 as "not copied".
			FileSystemProgressEventArgs e = new FileSystemProgressEventArgs(null, TransferState.StartDownloadFile, 0, 0, this, sourceFile.FullName, sourceFile, destinationFileSystem, destinationFile.FullName, destinationFile, null, 0, 0, sourceFile.Length - sourceOffset, null);
			this.OnProgress(e);
			if (e.Skip)
				return -1;
			// A handler may redirect the copy by changing the paths. The file information objects
			// are updated so that every later step uses the new names.
			if (e.SourcePathChanged)
				sourceFile.UpdateFullName(e.SourcePath);
			if (e.DestinationPathChanged)
				destinationFile.UpdateFullName(e.DestinationPath);

			e = new FileSystemProgressEventArgs(null, TransferState.StartUploadFile, 0, 0, this, sourceFile.FullName, sourceFile, destinationFileSystem, destinationFile.FullName, destinationFile, null, 0, 0, sourceFile.Length - sourceOffset, null);
			destinationFileSystem.OnProgress(e);
			if (e.Skip)
				return -1;
			if (e.SourcePathChanged)
				sourceFile.UpdateFullName(e.SourcePath);
			if (e.DestinationPathChanged)
				destinationFile.UpdateFullName(e.DestinationPath);

			long length = 0;
			bool transferred = false;
			do
			{
                // The loop makes at most two passes. On the first pass (equalRetryCount 0) only a
                // plain Yes from either side is accepted, with the destination tried before the
                // source. On the second pass (equalRetryCount 1) a TargetFirst answer is also
                // accepted. If neither side can give a stream after both passes, transferred stays
                // false and the copy goes through a memory buffer below.
                if (destinationFileSystem.CanGetStreamForWriting == CanGetStreamResult.Yes || (destinationFileSystem.CanGetStreamForWriting == CanGetStreamResult.TargetFirst && equalRetryCount == 1))
				{
                    // Writing into a destination stream lets this file system drive the transfer.
                    // The source offset is passed through, so a resumed copy reads from the same
                    // byte position it writes to.
                    using (var destinationStream = destinationFileSystem.GetStreamForWriting(destinationFile.FullName, destinationOffset))
						length = this.TransferDataFromFileToStream(sourceFile, destinationFileSystem, destinationFile, destinationStream, false, sourceOffset);
					transferred = true;
					break;
				}
                else if (this.CanGetStreamForReading == CanGetStreamResult.Yes || (this.CanGetStreamForReading == CanGetStreamResult.TargetFirst && equalRetryCount == 1))
				{
					using (Stream source = this.GetStreamForReading(sourceFile.FullName, sourceOffset))
						length = destinationFileSystem.TransferDataFromStreamToFile(this, sourceFile, source, sourceOffset, destinationFile, destinationOffset, source.Length - sourceOffset);
					transferred = true;
					break;
				}
				else
					equalRetryCount++;
			}
			while (equalRetryCount == 1);

			// This is reached only when neither file system offers a stream on either pass. The
			// whole file is read into memory and then rewound to position 0 before it is written
			// out.
			if (!transferred)
			{
				// This solution will require much more memory as all data need to be waiting in memory while ready to transfer.
				using (MemoryStream ms = new MemoryStream())
				{
					this.TransferDataFromFileToStream(sourceFile, destinationFileSystem, destinationFile, ms, false, sourceOffset);
					ms.Seek(0, SeekOrigin.Begin);
					// The buffer already begins at the source offset, so it is read from 0. Only
					// the destination offset is kept.
					length = destinationFileSystem.TransferDataFromStreamToFile(this, sourceFile, ms, 0, destinationFile, destinationOffset, ms.Length);
				}
			}

            // The total is reported as the source length minus the source offset, so that a
            // resumed transfer shows only the bytes still to send.
            e = new FileSystemProgressEventArgs(null, TransferState.FileDownloaded, length, 0, this, sourceFile.FullName, sourceFile, destinationFileSystem, destinationFile.FullName, destinationFile, null, sourceOffset, destinationOffset, sourceFile.Length - sourceOffset, null);
            this.OnProgress(e);

            e = new FileSystemProgressEventArgs(null, TransferState.FileUploaded, length, 0, this, sourceFile.FullName, sourceFile, destinationFileSystem, destinationFile.FullName, destinationFile, null, sourceOffset, destinationOffset, sourceFile.Length - sourceOffset, null);
            destinationFileSystem.OnProgress(e);

            return length;
		}

        /// <summary>
        /// Copies the specified file from the specified source file system to the current file system.
        /// </summary>
        /// <param name="sourceFileSystem">The file system to copy the source file from.</param>
        /// <param name="sourceFilePath">Source file path on the source file system to copy.</param>
        /// <param name="destinationFilePath">The file path on the current file system where copy the source file.</param>
        /// <returns>Number of bytes transfered.</returns>
        public virtual long CopyFrom(FileSystem sourceFileSystem, string sourceFilePath, string destinationFilePath)
        {
            IFileInfo sourceFile = this.CreateFileInfo(sourceFilePath, FileAttributes.Normal, 0, DefaultFileDateTime);
            IFileInfo destinationFile = this.CreateFileInfo(destinationFilePath, FileAttributes.Normal, 0, DefaultFileDateTime);
            return this.CopyFrom(sourceFileSystem, sourceFile, destinationFile);
        }

		/// <summary>
		/// Copies the specified file from the specified source file system to the current file system.
		/// </summary>
		/// <param name="sourceFileSystem">The file system to copy the source file from.</param>
		/// <param name="sourceFilePath">Source file path on the source file system to copy.</param>
		/// <param name="sourceFileSize">Size in bytes of the source file.</param>
		/// <param name="destinationFile">The destination file information object.</param>
		/// <returns>Number of bytes transfered.</returns>
        public virtual long CopyFrom(FileSystem sourceFileSystem, string sourceFilePath, long sourceFileSize, IFileInfo destinationFile)
        {
            IFileInfo sourceFile = this.CreateFileInfo(sourceFilePath, FileAttributes.Normal, 0, DefaultFileDateTime);
            return this.CopyFrom(sourceFileSystem, sourceFile, destinationFile);
        }

		/// <summary>
		/// Copies the specified file from the specified source file system to the current file system.
		/// </summary>
        /// <param name="sourceFileSystem">The file system to copy the source file from.</param>
        /// <param name="sourceFile">Source file to read from the file-system.</param>
        /// <param name="destinationFile">The destination file information object.</param>
        /// <returns>Number of bytes transfered.</returns>
        public virtual long CopyFrom(FileSystem sourceFileSystem, IFileInfo sourceFile, IFileInfo destinationFile)
        {
            // This mirrors CopyTo with the roles reversed. The source is asked for a reading
            // stream first, then this file system for a writing stream, and TargetFirst is only
            // honoured on the second pass.
            int equalRetryCount = 0;

            FileSystemProgressEventArgs e = new FileSystemProgressEventArgs(null, TransferState.StartUploadFile, 0, 0, sourceFileSystem, sourceFile.FullName, sourceFile, this, destinationFile.FullName, destinationFile, null, 0, 0, sourceFile.Length, null);
            this.OnProgress(e);
            if (e.Skip)
                return -1;
            if (e.SourcePathChanged)
                sourceFile.UpdateFullName(e.SourcePath);
            if (e.DestinationPathChanged)
                destinationFile.UpdateFullName(e.DestinationPath);

            e = new FileSystemProgressEventArgs(null, TransferState.StartDownloadFile, 0, 0, sourceFileSystem, sourceFile.FullName, sourceFile, this, destinationFile.FullName, destinationFile, null, 0, 0, sourceFile.Length, null);
            sourceFileSystem.OnProgress(e);
            if (e.Skip)
                return -1;
            if (e.SourcePathChanged)
                sourceFile.UpdateFullName(e.SourcePath);
            if (e.DestinationPathChanged)
                destinationFile.UpdateFullName(e.DestinationPath);

			long length = 0;
			bool transferred = false;
            do
            {
                if (sourceFileSystem.CanGetStreamForReading == CanGetStreamResult.Yes || (sourceFileSystem.CanGetStreamForReading == CanGetStreamResult.TargetFirst && equalRetryCount == 1))
                {
                    using (Stream source = sourceFileSystem.GetStreamForReading(sourceFile.FullName, 0))
                        length = this.TransferDataFromStreamToFile(sourceFileSystem, sourceFile, source, destinationFile);
                    transferred = true;
                    break;
                }
                else if (this.CanGetStreamForWriting == CanGetStreamResult.Yes || (this.CanGetStreamForWriting == CanGetStreamResult.TargetFirst && equalRetryCount == 1))
                {
                    using (Stream destinationStream = this.GetStreamForWriting(destinationFile.FullName, 0))
                        length = sourceFileSystem.TransferDataFromFileToStream(sourceFile, this, destinationFile, destinationStream, false, 0);
                    transferred = true;
                    break;
                }
                else
                    equalRetryCount++;
            }
            while (equalRetryCount == 1);

			if (!transferred)
			{
				// This solution will require much more memory as all data need to be waiting in memory while ready to transfer.
				using (MemoryStream ms = new MemoryStream())
				{
					// This is the memory fallback for the reverse direction. Data is read fully
					// into the buffer, rewound, and then written to this file system.
					sourceFileSystem.TransferDataFromFileToStream(sourceFile, this, destinationFile, ms, false, 0);
					ms.Seek(0, SeekOrigin.Begin);
					length = this.TransferDataFromStreamToFile(sourceFileSystem, sourceFile, ms, destinationFile);
				}
			}

            e = new FileSystemProgressEventArgs(null, TransferState.FileUploaded, length, 0, sourceFileSystem, sourceFile.FullName, sourceFile, this, destinationFile.FullName, destinationFile, null, 0, 0, sourceFile.Length, null);
            this.OnProgress(e);

            e = new FileSystemProgressEventArgs(null, TransferState.FileDownloaded, length, 0, sourceFileSystem, sourceFile.FullName, sourceFile, this, destinationFile.FullName, destinationFile, null, 0, 0, sourceFile.Length, null);
            sourceFileSystem.OnProgress(e);

            return length;
       }
    #endregion

	/// <summary>
	/// Copies the event handlers to the destination class object.
	/// </summary>
	/// <param name="dest">The destination class object.</param>
	protected void CopyMembersToOtherSystem(FileSystem dest)
	{
		dest.Progress = Progress;
		dest.ThreadCompleted = ThreadCompleted;
		dest.ThreadsCompleted = ThreadsCompleted;
		dest.TransferConfirm = TransferConfirm;
		dest.LastTransferStatistics = this.LastTransferStatistics;
	}

    /// <summary>
    /// Occurs when the file system has detected an issue while transferring files such as file already exists, symlink detected or an transfer error encountered.
    /// </summary>
    [Description("Occurs when the file system has detected an issue while transferring files such as file already exists, symlink detected or an transfer error encountered.")]
		public event TransferConfirmEventHandler TransferConfirm;

    /// <summary>
    /// Raises the TransferConfirm event.
    /// </summary>
    /// <param name="sender">The file system object.</param>
    /// <param name="e">The event arguments.</param>
    protected virtual void OnTransferConfirm(object sender, TransferConfirmEventArgs e)
    {
      if (this.TransferConfirm != null)
        this.TransferConfirm(this, e);
    }

		/// <summary>
		/// Cancels a pending background operation.
		/// </summary>
		public virtual void Cancel()
		{
			// A cancel request is recorded only while a loop is running. Calling Cancel on an idle
			// file system has no effect, and so it cannot cancel the next operation in advance.
			if (m_LoopState == LoopState.Processing)
				m_LoopState = LoopState.Cancelling;
		}

        /// <summary>
        /// Returns true of the file system is busy and being cancelled.
        /// </summary>
        public virtual bool IsCancelling()
        {
            return m_LoopState == LoopState.Cancelling;
        }

        internal bool IsCancelling2()
        {
            return m_LoopState == LoopState.Cancelling;
        }

        /// <summary>
        /// Unique identifier for the file system that can be used to distinguish to which file system instance progress events are related to.
        /// </summary>
        [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public virtual int UniqueId
        {
            get { return m_uniqueId; }
            internal set { m_uniqueId = value; }
        }
        private int m_uniqueId;

		/// <summary>
		/// Integer that defines the thread index on which the operation is occuring.
		/// </summary>
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		[Browsable(false)]
		public virtual int ThreadId
		{
			get { return m_ThreadId; }
			internal set { m_ThreadId = value; }
		}
		private int m_ThreadId = 0;

		/// <summary>
		/// Occurs when a block of data is sent or received.
		/// </summary>
		[Description("Occurs when a block of data is sent or received.")]
        public event FileSystemProgressEventHandler Progress;

		/// <summary>
		/// Raises the Progress event.
		/// </summary>
		/// <param name="e">The event arguments.</param>
        protected virtual void OnProgress(FileSystemProgressEventArgs e)
		{
            if (this.Progress != null)
                this.Progress(this, e);
            // On every start state that was not skipped, both file systems get a fresh time base
            // and zero rates. This keeps the speed of one file from carrying over into the next.
            if (e.State == TransferState.StartDownloadFile || e.State == TransferState.StartUploadFile || e.State == TransferState.StartComparingFile)
            {
                if (!e.Skip)
                {
                    int now = Environment.TickCount;

                    if (e.SourceFileSystem != null)
					{
						e.SourceFileSystem.SetProgressInfo(e.UserObject, now, 0, 0);
					}
					if (e.DestinationFileSystem != null)
					{
						e.DestinationFileSystem.SetProgressInfo(e.UserObject, now, 0, 0);
					}
                }
            }
		}

		/// <summary>
		/// Returns true if the Progress event is handled.
		/// </summary>
		protected bool NeedProgression
		{
			get { return this.Progress != null; }
		}

		/// <summary>
		/// Sets the specified file transfer progress information.
		/// </summary>
		/// <param name="id">Thread or object id.</param>
		/// <param name="eventTime">Tick count of the event.</param>
		/// <param name="bytesPerSecond">Number of bytes per second.</param>
		/// <param name="bytesTransferredSinceLastEvent">Number of bytes transferred since the last event.</param>
		protected internal virtual void SetProgressInfo(object id, int eventTime, long bytesPerSecond, long bytesTransferredSinceLastEvent)
		{
            // The id is not used here, so one set of values is shared by the whole instance. Each
            // worker thread has its own cloned instance and therefore its own values.
            m_progressEventTime = eventTime;
            m_progressBytesPerSecond = bytesPerSecond;
            m_progressBytesTransferredSinceLastEvent = bytesTransferredSinceLastEvent;
		}

		/// <summary>
		/// Gets the specified file transfer progress information.
		/// </summary>
		/// <param name="id">Thread or object id.</param>
		/// <param name="eventTime">Tick count of the event.</param>
		/// <param name="bytesPerSecond">Number of bytes per second.</param>
		/// <param name="bytesTransferredSinceLastEvent">Number of bytes transferred since the last event.</param>
		protected internal virtual void GetProgressInfo(object id, out int eventTime, out long bytesPerSecond, out long bytesTransferredSinceLastEvent)
		{
            eventTime = m_progressEventTime;
            bytesPerSecond = m_progressBytesPerSecond;
            bytesTransferredSinceLastEvent = m_progressBytesTransferredSinceLastEvent;
		}

        /// <summary>
        /// Gets or sets the time interval used to update the number of bytes per second of file transfers.
        /// </summary>
        public static int BytesPerSecondUpdateInterval
        {
            get { return bytesPerSecondUpdateInterval; }
            set { bytesPerSecondUpdateInterval = value; }
        }
        /// <summary>
        /// The interval is in milliseconds, because it is compared against Environment.TickCount
        /// values.
        /// </summary>
        private static int bytesPerSecondUpdateInterval = 400;

        private int m_progressEventTime = 0;
        private long m_progressBytesPerSecond = 0;
        private long m_progressBytesTransferredSinceLastEvent = 0;

        #region Threads
        /// <summary>
        /// Occurs after all threads used to upload or download files have been completed.
        /// </summary>
        [Description("Occurs after all threads used to upload or download files have been completed.")]
        public event ThreadsCompletedEventHandler ThreadsCompleted;

        /// <summary>
        /// Raises the ThreadsCompleted event.
        /// </summary>
        /// <param name="e">The event arguments.</param>
        protected virtual void OnThreadsCompleted(ThreadsCompletedEventArgs e)
        {
            if (this.ThreadsCompleted != null)
                this.ThreadsCompleted(this, e);
        }

        /// <summary>
        /// Occurs after the thread using this class instance has been completed.
        /// </summary>
        [Description("Occurs after the thread using this class instance has been completed.")]
        public event ThreadCompletedEventHandler ThreadCompleted;

        /// <summary>
        /// Raises the ThreadCompleted event.
        /// </summary>
        /// <param name="e">The event arguments.</param>
        protected virtual void OnThreadCompleted(ThreadCompletedEventArgs e)
        {
            if (this.ThreadCompleted != null)
                this.ThreadCompleted(this, e);
        }
        #endregion

        private class AsynchronousDirectoryDeleter
		{
			public IFileInfo finfo;
			public bool Created;
			public bool Error;
			public readonly AsynchronousDirectoryDeleter ParentDeleter;
			public readonly bool IsRootItem;
			public int ChildrenToWait;

			public AsynchronousDirectoryDeleter(IFileInfo finfo, AsynchronousDirectoryDeleter parentDeleter, bool isRootItem)
			{
				this.finfo = finfo;
				this.ParentDeleter = parentDeleter;
				this.IsRootItem = isRootItem;
			}
		}

		private class AsynchronousFileTransferer
		{
			public string SourceDirectory;
			public string DestinationDirectory;
			public string OldSourceDirectory;
			public string OldDestinationDirectory;
			public TransferOptions Options;

			public long Length;
			public int Files;
			public int EventTime;

			private int m_ItemIndex;
			public List<AsynchronousDirectoryDeleter> VisitedDirectoryList;
			public int ThreadMaxCount;
			public int CompletedThreads;
			public int IdleThreads;
			public bool AllTransferred;

			private readonly Dictionary<string, bool> m_itemPath = new Dictionary<string, bool>();
			public readonly Dictionary<string, bool> CreatedDirs = new Dictionary<string, bool>();
			public readonly ManualResetEvent AllFinished = new ManualResetEvent(false);

			public AsynchronousDirectoryDeleter CreateDirectoryDeleter(IFileInfo finfo, AsynchronousDirectoryDeleter parentDeleter, bool isRootItem)
			{
				string message;
				// Every item's full path is recorded. Meeting the same path twice means a
				// duplicate entry or a link loop, and the transfer stops rather than repeating
				// work forever.
				if (m_itemPath.ContainsKey(finfo.FullName))
				{
					message = string.Format("Recursive link or duplicate item '{0}' detected. This might be caused my an incorrect setting in the TransferOptions object, please make sure there is no duplicate item in the list of files to transfer and the buildTree parameter does cause any confliction.", finfo.FullName);
					throw new FileOperationException(message, FileOperationExceptionStatus.RecursiveLinkDetected);
				}
				AsynchronousDirectoryDeleter ritem = new AsynchronousDirectoryDeleter(finfo, parentDeleter, isRootItem);
				VisitedDirectoryList.Add(ritem);
				m_itemPath.Add(finfo.FullName, true);
				if (finfo.IsFile)
				{
					// Sizes and counts are added here so that the totals are ready before the
					// transfer starts when the tree is built in advance.
					Length += finfo.Length;
					Files++;
				}
				// The parent keeps a count of children that are still pending. It can be deleted
				// as empty only after that count drops to zero.
				if (parentDeleter != null)
					parentDeleter.ChildrenToWait++;
				return ritem;
			}

			/// <summary>
			/// This overload quietly ignores duplicates. It also leaves Files and the parent's
			/// count alone; the caller increments the parent itself.
			/// </summary>
			public void CreateDirectoryDeleter(AsynchronousDirectoryDeleter newDeleter)
			{
				if (m_itemPath.ContainsKey(newDeleter.finfo.FullName))
					return;
				VisitedDirectoryList.Add(newDeleter);
				m_itemPath.Add(newDeleter.finfo.FullName, true);
				if (newDeleter.finfo.IsFile)
					Length += newDeleter.finfo.Length;
			}

			public AsynchronousDirectoryDeleter TryGetNext()
			{
				// Items may be added by other threads while this one reads. They add under the
				// transferer's lock, which protects both the index and the count check here too.
				lock (this)
				{
					if (m_ItemIndex >= VisitedDirectoryList.Count)
						return null;
					return VisitedDirectoryList[m_ItemIndex++];
				}
			}
		}

		private class AsynchronousTransfer
		{
            string dstCurDir;
            string srcCurDir;
			Exception error;
			public int ThreadID;
			public AsynchronousFileTransferer Transferer;
			public FileSystem originalSrcFileSystem;
			public FileSystem originalDstFileSystem;
			public FileSystem currentSrcFileSystem;
			public FileSystem currentDstFileSystem;
			public bool DisconnectSource;
			public bool DisconnectDestination;

            bool IncrementIdle()
            {
                // All threads are idle when every thread that has not finished is waiting. For
                // example, with 4 threads and 1 finished, the work is done when IdleThreads
                // reaches 3. The flag then stops the other loops.
                lock (Transferer)
                {
                    Transferer.IdleThreads++;
                    if (Transferer.IdleThreads == Transferer.ThreadMaxCount - Transferer.CompletedThreads)
                    {
                        Transferer.AllTransferred = true;
                        return true;
                    }
                }
                return false;
            }

			public void Start()
			{
				try
				{
					// A worker stops when it or the source is stopped or aborted, when all live
					// threads are idle, or when the transfer is marked complete.
					while (currentSrcFileSystem.threadState != ThreadState.Stopped
						&& currentDstFileSystem.threadState != ThreadState.Stopped
						&& originalSrcFileSystem.threadState != ThreadState.Aborted
						&& originalDstFileSystem.threadState != ThreadState.Aborted
						&& Transferer.IdleThreads + Transferer.CompletedThreads < Transferer.ThreadMaxCount
						&& !Transferer.AllTransferred)
					{
						if (currentSrcFileSystem.threadState == ThreadState.Running || currentSrcFileSystem.threadState == ThreadState.Waiting)
						{
							AsynchronousDirectoryDeleter vitem = Transferer.TryGetNext();
							if (vitem == null)
							{
								// An empty queue is not the end, because a directory being
								// processed by another thread may still add items. The thread is
								// marked idle once and then polls.
								if (currentSrcFileSystem.threadState != ThreadState.Waiting)
								{
									currentSrcFileSystem.threadState = ThreadState.Waiting;
									currentDstFileSystem.threadState = ThreadState.Waiting;
									if (IncrementIdle())
										break;
								}
								Thread.Sleep(50);
							}
							else
							{
								// A waiting thread that found work again stops counting as idle.
								if (currentSrcFileSystem.threadState == ThreadState.Waiting)
								{
									currentSrcFileSystem.threadState = ThreadState.Running;
									currentDstFileSystem.threadState = ThreadState.Running;
									lock (Transferer)
										Transferer.IdleThreads--;
								}
								try
								{
									if (!BuildFileTransferInternal(vitem))
									{
										// A failed item ends this worker. It is counted as idle so
										// that the others can see when nothing remains.
										IncrementIdle();
										break;
									}
								}
								catch
								{
									// Marking the item as failed releases children that are
									// waiting for it. They check the Error flags up the parent
									// chain and give up instead of spinning.
									vitem.Error = true;
									throw;
								}
							}
						}
						else
							Thread.Sleep(200);
                    }
                }
                catch (Exception ex)
                {
                    XTrace.WriteLine(null, currentSrcFileSystem, System.Diagnostics.TraceEventType.Verbose, 0, "Error while starting a thread: " + ex.Message, "FileSystem");
                    FileOperationException fex = ex as FileOperationException;
                    // A cancellation is not reported as an error. Other exceptions reach
                    // ThreadCompleted handlers through the error field.
                    if (fex == null || fex.Status != FileOperationExceptionStatus.OperationCancelled)
                        error = ex;
                }

				// Only a connection that this transfer opened is closed. Cloned file systems are
				// always closed, and the first thread closes the originals only if TransferFiles
				// connected them.
				if (DisconnectSource)
				{
					IRemoteFileSystem remoteFileSystem = currentSrcFileSystem as IRemoteFileSystem;
					if (remoteFileSystem != null)
					{
						try { remoteFileSystem.Disconnect(); }
						catch { }
					}
				}

                originalSrcFileSystem.OnThreadCompleted(new ThreadCompletedEventArgs(currentSrcFileSystem, error));
				// When source and destination are the same object, completion is reported once.
				if (originalSrcFileSystem != originalDstFileSystem)
				{
					if (DisconnectDestination)
					{
						IRemoteFileSystem remoteFileSystem = currentDstFileSystem as IRemoteFileSystem;
						if (remoteFileSystem != null)
						{
							try { remoteFileSystem.Disconnect(); }
							catch { }
						}
					}
                    originalDstFileSystem.OnThreadCompleted(new ThreadCompletedEventArgs(currentDstFileSystem, error));
				}

				lock (Transferer)
				{
					Transferer.CompletedThreads++;
					// The last thread to finish does the shared clean-up under the lock. It
					// restores directories, raises ThreadsCompleted, sets the statistics, ends the
					// loops, and releases anyone waiting on AllFinished.
					if (Transferer.CompletedThreads == Transferer.ThreadMaxCount)
					{
						if (Transferer.OldSourceDirectory != null)
						{
							if (originalSrcFileSystem.ChangeDirectoryBeforeFileOperation || originalSrcFileSystem.ChangeDirectoryBeforeListing)
							{
								try { originalSrcFileSystem.SetCurrentDirectory(Transferer.OldSourceDirectory); }
								catch { }
							}
						}

						originalSrcFileSystem.OnThreadsCompleted(new ThreadsCompletedEventArgs());

						if (originalSrcFileSystem != originalDstFileSystem)
						{
							if (Transferer.OldDestinationDirectory != null)
							{
								if (originalDstFileSystem.ChangeDirectoryBeforeFileOperation || originalDstFileSystem.ChangeDirectoryBeforeListing)
								{
									try { originalDstFileSystem.SetCurrentDirectory(Transferer.OldDestinationDirectory); }
									catch { }
								}
							}

							originalDstFileSystem.OnThreadsCompleted(new ThreadsCompletedEventArgs());
						}

						// The speed is bytes times 1000 divided by milliseconds. For example,
						// 5,000,000 bytes in 2,500 ms gives 2,000,000 bytes per second. Zero
						// elapsed time gives 0 to avoid a division by zero.
						int elapsed = Environment.TickCount - Transferer.EventTime;
						originalSrcFileSystem.LastTransferStatistics.ElapsedTime = originalDstFileSystem.LastTransferStatistics.ElapsedTime = elapsed;
						originalSrcFileSystem.LastTransferStatistics.BytesPerSecond = originalDstFileSystem.LastTransferStatistics.BytesPerSecond = (elapsed > 0) ? (int)(originalSrcFileSystem.LastTransferStatistics.BytesTransferred * 1000 / elapsed) : 0;

						originalSrcFileSystem.EndLoop();
						originalSrcFileSystem.threadState = ThreadState.Running;
						if (originalSrcFileSystem != originalDstFileSystem)
						{
							originalDstFileSystem.EndLoop();
							originalDstFileSystem.threadState = ThreadState.Running;
						}
						Transferer.AllFinished.Set();
					}
				}
			}

			public bool BuildFileTransferInternal(AsynchronousDirectoryDeleter vitem)
			{
				TransferOptions options = Transferer.Options;
				// Each worker connects its own file systems lazily. Clones start disconnected.
				FileSystem.ConnectIfNeeded(currentSrcFileSystem, options.SrcConnectionParameters, options.SrcAuthenticationParameters);
				FileSystem.ConnectIfNeeded(currentDstFileSystem, options.DestConnectionParameters, options.DestAuthenticationParameters);
				TransferConfirmNextActions nextAction = TransferConfirmNextActions.Cancel;

				if (vitem.finfo.IsSymlink)
				{
					// Links are handled according to the options: they are skipped, the user is
					// asked, or they are followed. A confirmation answer of FollowLink falls
					// through and the link is resolved.
					if (options.SymlinksResolveAction != SymlinksResolveAction.FollowLink)
					{
						if (options.SymlinksResolveAction == SymlinksResolveAction.Skip)
							return true;
						string linkMessage = string.Format("Link '{0}' found.", vitem.finfo.FullName);
						TransferConfirmEventArgs linkConfirm = new TransferConfirmEventArgs(linkMessage, currentSrcFileSystem, vitem.finfo, currentDstFileSystem, null, TransferConfirmNextActions.FollowLink, TransferConfirmNextActions.FollowLink | TransferConfirmNextActions.Skip | TransferConfirmNextActions.Cancel, null, TransferConfirmReason.SymlinkDetected);
						currentSrcFileSystem.OnTransferConfirm(currentSrcFileSystem, linkConfirm);
						if (originalSrcFileSystem != originalDstFileSystem)
							currentDstFileSystem.OnTransferConfirm(currentDstFileSystem, linkConfirm);
						if (linkConfirm.NextAction == TransferConfirmNextActions.Skip)
							return true;
						if (linkConfirm.NextAction == TransferConfirmNextActions.Cancel)
							throw new FileOperationException(linkMessage, FileOperationExceptionStatus.LinkDetected);
					}
					// A file system that cannot resolve links leaves them untransferred, without
					// an error.
					if ((currentSrcFileSystem.FileSystemFeatures & Quatezo.IO.FileSystemFeatures.ResolveSymlink) == 0)
						return true;
					while (true)
					{
						string linkPath = vitem.finfo.FullName;
						try
						{
							// The link entry is replaced by the target's information. Retrying
							// repeats the lookup with the same path.
							vitem.finfo = currentSrcFileSystem.GetFileInfo(linkPath);
						}
						catch (Exception ex)
						{
							XTrace.WriteLine(null, currentSrcFileSystem, System.Diagnostics.TraceEventType.Verbose, 0, string.Format("Error while following the link '{0}': {1}", linkPath, ex.Message), "FileSystem");
							string notFoundMessage = string.Format("Link '{0}' not found.", linkPath);
							TransferConfirmEventArgs notFoundConfirm = new TransferConfirmEventArgs(notFoundMessage, currentSrcFileSystem, vitem.finfo, currentDstFileSystem, null, TransferConfirmNextActions.Cancel, TransferConfirmNextActions.Retry | TransferConfirmNextActions.Skip | TransferConfirmNextActions.Cancel, ex, TransferConfirmReason.LinkNotFound);
							currentSrcFileSystem.OnTransferConfirm(currentSrcFileSystem, notFoundConfirm);
							if (originalSrcFileSystem != originalDstFileSystem)
								currentDstFileSystem.OnTransferConfirm(currentDstFileSystem, notFoundConfirm);
							if (notFoundConfirm.NextAction == TransferConfirmNextActions.Retry)
								continue;
							if (notFoundConfirm.NextAction == TransferConfirmNextActions.Cancel)
								throw new FileOperationException(notFoundMessage, ex, FileOperationExceptionStatus.LinkNotFound);
							return true;
						}
						break;
					}
				}

				try
				{
					if (vitem.IsRootItem)
					{
						// For a root item the destination parent is the source path with the
						// source root prefix removed, joined under the destination root. For
						// example, source root "/src/" with item "/src/a/b.txt" and destination
						// root "/dst/" gives "/dst/a/b.txt", whose parent is "/dst/a".
						string parentPath = Transferer.DestinationDirectory + currentDstFileSystem.NormalizePath(vitem.finfo.FullName.Substring(Transferer.SourceDirectory.Length));
						parentPath = currentDstFileSystem.GetDirectoryName(parentPath);
						if (parentPath.Length > 0)
						{
							// The shared dictionary makes sure each parent directory is created
							// only once across threads.
							lock (Transferer.CreatedDirs)
							{
								if (!Transferer.CreatedDirs.ContainsKey(parentPath))
								{
									currentDstFileSystem.EnsuresDirectoryCreated(parentPath);
									Transferer.CreatedDirs.Add(parentPath, true);
								}
							}
						}
					}

					if (vitem.finfo.IsDirectory && !options.UseSameFileSystemDirectoryStructure)
					{
						IFileInfoCollection files = null;
						// If the tree was not built in advance, each directory is listed when it
						// is processed, and its children are added to the queue below.
						if (!options.BuildDirectoryTreeBeforeTransfer)
						{
							if (currentSrcFileSystem.ChangeDirectoryBeforeListing)
							{
								this.srcCurDir = vitem.finfo.FullName;
								currentSrcFileSystem.SetCurrentDirectory(vitem.finfo.FullName);
								files = currentSrcFileSystem.ListDirectory(options.SearchCondition, options.Recursive);
							}
							else
								files = currentSrcFileSystem.ListDirectory(vitem.finfo.FullName, options.SearchCondition, options.Recursive);
						}
						if (options.UseSameFileSystemDirectoryStructureOptimization && options.DeleteEmptyDirectories)
						{
							// When a directory is moved within the same file system and it had no
							// children, it can be deleted at once.
							if (files != null && files.Count == 0 || vitem.ChildrenToWait == 0)
								DeleteDirectoryEmpty(vitem);
						}

						bool failed = false;
						// A destination directory is created only if something will go in it,
						// unless the options ask for empty directories as well.
						if (vitem.ChildrenToWait > 0 || options.CreateEmptyDirectories || (files != null && files.Count > 0))
						{
							lock (vitem)
							{
								if (vitem.ParentDeleter != null)
								{
									// A child must not be created before its parent exists. The
									// wait is dropped if any ancestor failed.
									while (!vitem.ParentDeleter.Created)
									{
										AsynchronousDirectoryDeleter ivitem = vitem.ParentDeleter;
										do
										{
											if (ivitem.Error)
												return false;
											ivitem = ivitem.ParentDeleter;
										}
										while (ivitem != null);
										Thread.Sleep(20);
									}
								}

								if (!vitem.Created)
								{
									string subDirPath = Transferer.DestinationDirectory + currentDstFileSystem.NormalizePath(vitem.finfo.FullName.Substring(Transferer.SourceDirectory.Length));
									while (true)
									{
										try
										{
											if (!currentDstFileSystem.DirectoryExists(subDirPath))
											{
												if (currentDstFileSystem.ChangeDirectoryBeforeFileOperation)
												{
													string path, name;
													FileSystemPath.SplitPath(subDirPath, out path, out name);
													// When the file system works relative to its current
													// directory, it changes into the parent and creates
													// the directory by its last segment.
													if (path.Length > 0 && path != dstCurDir)
													{
														dstCurDir = path;
														currentDstFileSystem.SetCurrentDirectory(dstCurDir);
													}
													currentDstFileSystem.CreateDirectory(vitem.finfo, name);
												}
												else
													currentDstFileSystem.CreateDirectory(vitem.finfo, subDirPath);
											}
											vitem.Created = true;
											break;
										}
										catch (Exception ex)
										{
											XTrace.WriteLine(null, currentSrcFileSystem, System.Diagnostics.TraceEventType.Verbose, 0, string.Format("Error while creating a new directory '{0}': {1}", subDirPath, ex.Message), "FileSystem");
											string message = string.Format("Unable to create directory '{0}'.", subDirPath);
											TransferConfirmEventArgs e = new TransferConfirmEventArgs(
												message
												, currentSrcFileSystem
												, vitem.finfo
												, currentDstFileSystem
												, currentDstFileSystem.CreateFileInfo(subDirPath, FileAttributes.Directory, 0, FileSystem.DefaultFileDateTime)
												, TransferConfirmNextActions.Cancel
												, TransferConfirmNextActions.Rename | TransferConfirmNextActions.Retry | TransferConfirmNextActions.Skip | TransferConfirmNextActions.Cancel
												, ex
												, TransferConfirmReason.CannotCreateDirectory);
											currentSrcFileSystem.OnTransferConfirm(currentSrcFileSystem, e);
											if (originalSrcFileSystem != originalDstFileSystem)
												currentDstFileSystem.OnTransferConfirm(currentDstFileSystem, e);
											if (e.NextAction == TransferConfirmNextActions.Retry)
												continue;
											// Rename keeps the parent and replaces only the last
											// segment with the name the handler chose.
											if (e.NextAction == TransferConfirmNextActions.Rename)
											{
												string path, name;
												FileSystemPath.SplitPath(subDirPath, out path, out name);
												subDirPath = currentDstFileSystem.CombinePath(path, e.NewName);
												continue;
											}
											if (e.NextAction == TransferConfirmNextActions.Cancel)
												throw new FileOperationException(message, ex, FileOperationExceptionStatus.CannotCreateDirectory);
											// A skipped directory is left uncreated, so its listed
											// children are not queued.
											failed = true;
											break;
										}
									}
								}
							}
							if (!failed && files != null && files.Count > 0)
							{
								lock (Transferer)
								{
									foreach (IFileInfo file in files)
									{
										// Files are always queued. Subdirectories are queued only
										// when the transfer is recursive.
										if (options.Recursive || !file.IsDirectory)
											Transferer.CreateDirectoryDeleter(file, vitem, false);
									}
								}
							}
						}
					}
					else
					{
						if (vitem.ParentDeleter != null)
						{
							while (!vitem.ParentDeleter.Created)
							{
								AsynchronousDirectoryDeleter ivitem = vitem.ParentDeleter;
								do
								{
									if (ivitem.Error)
										return false;
									ivitem = ivitem.ParentDeleter;
								}
								while (ivitem != null);
								Thread.Sleep(20);
							}
						}

						// The destination path is built the same way as for directories: the item
						// path after the source root, normalized and appended to the destination
						// root.
						string destPath = Transferer.DestinationDirectory + currentDstFileSystem.NormalizePath(vitem.finfo.FullName.Substring(Transferer.SourceDirectory.Length));

						IFileInfo destFile = null;
						// On a retry the existence checks are not repeated, so the answer the user
						// already gave stays in force.
						bool retrying = false;
						while (true)
						{
							try
							{
								bool skip = false;
								if (!retrying)
								{
									if (currentDstFileSystem.ChangeDirectoryBeforeFileOperation)
									{
										string dstDirPath = currentDstFileSystem.GetDirectoryName(destPath);
										if (dstDirPath != dstCurDir)
										{
											dstCurDir = dstDirPath;
											if (dstCurDir.Length > 0)
												currentDstFileSystem.SetCurrentDirectory(dstCurDir);
										}
									}

									// OverwriteAll never looks at the destination. The other modes
									// read its information once, and a null result means the file
									// does not exist there.
									if (options.FileExistsResolveAction != FileExistsResolveAction.OverwriteAll)
									{
										destFile = currentDstFileSystem.GetFileInfo(destPath);
										if (destFile != null)
										{
											switch (options.FileExistsResolveAction)
											{
												case FileExistsResolveAction.SkipAll:
													skip = true;
													break;
												case FileExistsResolveAction.OverwriteFilesWithDifferentSizes:
													if (destFile.Length == vitem.finfo.Length)
														skip = true;
													else
														nextAction = TransferConfirmNextActions.Overwrite;
													break;
												case FileExistsResolveAction.OverwriteOlderFiles:
													// The existing file is kept when it is as new as the
													// source or newer.
													if (destFile.LastWriteTime >= vitem.finfo.LastWriteTime)
														skip = true;
													else
														nextAction = TransferConfirmNextActions.Overwrite;
													break;
												case FileExistsResolveAction.ResumeFileTransfer:
													// Resuming applies only when the source is longer.
													// Otherwise the mode neither skips nor resumes.
													if (vitem.finfo.Length > destFile.Length)
														nextAction = TransferConfirmNextActions.ResumeFileTransfer;
													break;
												case FileExistsResolveAction.CustomCompare:
													if (options.Comparer == null)
														throw new ArgumentException("CustomCompare mode selected but the custom Comparer is null reference.");
													if (options.Comparer.Compare(vitem.finfo, destFile) == FileComparisonResult.Equal)
														skip = true;
													break;
												case FileExistsResolveAction.Confirm:
													string dstFileConfirmMessage = string.Format("File '{0}' already exists.", destPath);
													TransferConfirmNextActions allowedActions = TransferConfirmNextActions.Overwrite | TransferConfirmNextActions.CheckAndOverwriteFilesWithDifferentSizes | TransferConfirmNextActions.CheckAndOverwriteOlderFiles | TransferConfirmNextActions.Rename | TransferConfirmNextActions.Retry | TransferConfirmNextActions.Skip | TransferConfirmNextActions.Cancel;
													// Resume is offered only when the destination is
													// shorter than the source.
													if (vitem.finfo.Length > destFile.Length)
														allowedActions |= TransferConfirmNextActions.ResumeFileTransfer;
													TransferConfirmEventArgs conf = new TransferConfirmEventArgs(dstFileConfirmMessage, currentSrcFileSystem, vitem.finfo, currentDstFileSystem, destFile, TransferConfirmNextActions.Cancel, allowedActions, null, TransferConfirmReason.FileAlreadyExists);
													currentSrcFileSystem.OnTransferConfirm(currentSrcFileSystem, conf);
													if (originalSrcFileSystem != originalDstFileSystem)
														currentDstFileSystem.OnTransferConfirm(currentDstFileSystem, conf);
													nextAction = conf.NextAction;
													if (conf.NextAction == TransferConfirmNextActions.Retry)
														continue;
													if (conf.NextAction == TransferConfirmNextActions.Rename)
													{
														string path, name;
														FileSystemPath.SplitPath(destPath, out path, out name);
														destPath = currentDstFileSystem.CombinePath(path, conf.NewName);
														continue;
													}
													if (conf.NextAction == TransferConfirmNextActions.Cancel)
														throw new FileOperationException(dstFileConfirmMessage, FileOperationExceptionStatus.FileAlreadyExists);
													// The two Check answers decide here, using the same
													// size rule and the same age rule as the matching
													// modes above. Any other answer that is not
													// Overwrite or Resume skips the file.
													if (conf.NextAction != TransferConfirmNextActions.Overwrite && conf.NextAction != TransferConfirmNextActions.ResumeFileTransfer)
													{
														if (conf.NextAction == TransferConfirmNextActions.CheckAndOverwriteFilesWithDifferentSizes)
															skip = destFile.Length == vitem.finfo.Length;
														else if (conf.NextAction != TransferConfirmNextActions.CheckAndOverwriteOlderFiles || destFile.LastWriteTime >= vitem.finfo.LastWriteTime)
															skip = true;
													}
													break;
											}
										}
									}
								}

								if (!skip)
								{
									bool singleFileChangeDirectoryBeforeFileOperationElapsed = false;
									bool singlefileChangeDirectoryBeforeFileOperationElapsed = false;
									if (currentSrcFileSystem.ChangeDirectoryBeforeFileOperation || currentSrcFileSystem.ChangeDirectoryBeforeListing)
									{
										string srcFilePath = currentSrcFileSystem.GetDirectoryName(vitem.finfo.FullName);
										// This flag records whether the current directory is
										// already the file's directory. If it is, later calls use
										// the bare name instead of the full path.
										singleFileChangeDirectoryBeforeFileOperationElapsed = srcFilePath == srcCurDir;
										if (!singleFileChangeDirectoryBeforeFileOperationElapsed && currentSrcFileSystem.ChangeDirectoryBeforeFileOperation)
										{
											srcCurDir = srcFilePath;
											if (srcCurDir.Length > 0)
												currentSrcFileSystem.SetCurrentDirectory(srcCurDir);
											singleFileChangeDirectoryBeforeFileOperationElapsed = true;
										}
									}

									if (!options.UseSameFileSystemDirectoryStructureOptimization)
									{
										if (currentDstFileSystem.ChangeDirectoryBeforeFileOperation || currentDstFileSystem.ChangeDirectoryBeforeListing)
										{
											string dstFilePath = currentDstFileSystem.GetDirectoryName(destPath);
											singlefileChangeDirectoryBeforeFileOperationElapsed = dstFilePath == dstCurDir;
											if (!singlefileChangeDirectoryBeforeFileOperationElapsed && currentDstFileSystem.ChangeDirectoryBeforeFileOperation)
											{
												dstCurDir = dstFilePath;
												if (dstCurDir.Length > 0)
													currentDstFileSystem.SetCurrentDirectory(dstCurDir);
												singlefileChangeDirectoryBeforeFileOperationElapsed = true;
											}
										}
									}

									bool fileAlreadyExists;
									// A destination that did not exist gets a new information
									// object with the source length. fileAlreadyExists records
									// which case applies for a later move.
									if (destFile == null)
									{
										destFile = currentDstFileSystem.CreateFileInfo(destPath, FileAttributes.Normal, vitem.finfo.Length, FileSystem.DefaultFileDateTime);
										fileAlreadyExists = false;
									}
									else
										fileAlreadyExists = true;

									if (!options.UseTwoFileSystemsDirectoryStructure || !FileSystem.OnSyncApplyingChange(SyncChangeType.Create, currentSrcFileSystem, currentDstFileSystem, vitem.finfo, destFile))
									{
										if (!options.UseSameFileSystemDirectoryStructureOptimization)
										{
											long length;
											if (nextAction == TransferConfirmNextActions.ResumeFileTransfer)
											{
												// The bytes already present are counted as
												// transferred before the copy resumes at that
												// offset. This keeps the totals matching the file
												// size.
												originalSrcFileSystem.LastTransferStatistics.BytesTransferred += destFile.Length;
												if (originalSrcFileSystem != originalDstFileSystem)
													originalDstFileSystem.LastTransferStatistics.BytesTransferred += destFile.Length;
												length = currentSrcFileSystem.CopyTo(vitem.finfo, currentDstFileSystem, destFile, destFile.Length, destFile.Length);
											}
											else
												length = currentSrcFileSystem.CopyTo(vitem.finfo, currentDstFileSystem, destFile);

											// A return of -1 means a progress handler skipped the
											// copy. That path falls through and is counted as
											// skipped.
											if (length != -1)
											{
												if (options.UseTwoFileSystemsDirectoryStructure)
													FileSystem.OnSyncAppliedChange(SyncChangeType.Create, currentSrcFileSystem, currentDstFileSystem, vitem.finfo, destFile);

												if (options.SetFileDateTime)
												{
													// Setting the time is left out when both sides are
													// disk file systems.
													if (!(currentSrcFileSystem is IDiskCompatibleFileSystem) || !(currentDstFileSystem is IDiskCompatibleFileSystem))
													{
														try
														{
															currentDstFileSystem.SetLastWriteTime(singlefileChangeDirectoryBeforeFileOperationElapsed ? destFile.Name : destFile.FullName, vitem.finfo.LastWriteTime);
														}
														catch
														{
															if (options.FailedOnSetFileDateTimeError)
																throw;
															// A failed time update turns the option off for the
															// rest of the transfer, unless the options say it
															// should fail the transfer.
															options.SetFileDateTime = false;
														}
													}
												}

												originalSrcFileSystem.LastTransferStatistics.BytesTransferred += length;
												originalSrcFileSystem.LastTransferStatistics.FilesTransferred++;
												if (originalSrcFileSystem != originalDstFileSystem)
												{
													originalDstFileSystem.LastTransferStatistics.BytesTransferred += length;
													originalDstFileSystem.LastTransferStatistics.FilesTransferred++;
												}

												if (options.MoveFiles)
												{
													FileSystemProgressEventArgs ef = new FileSystemProgressEventArgs(null, TransferState.DeletingFile, 0, 0, currentSrcFileSystem, vitem.finfo.FullName, vitem.finfo, currentDstFileSystem, destPath, null, null, 0, 0, vitem.finfo.Length, null);
													originalSrcFileSystem.OnProgress(ef);
													if (!ef.Skip)
													{
														try
														{
															currentSrcFileSystem.DeleteFile(singleFileChangeDirectoryBeforeFileOperationElapsed ? vitem.finfo.Name : vitem.finfo.FullName);
														}
														catch
														{
															// A read-only file on disk is made writable and
															// deleted again. If that second delete fails, the
															// exception goes to the retry prompt.
															IDiskCompatibleFileSystem diskFileSystem = currentSrcFileSystem as IDiskCompatibleFileSystem;
															if (diskFileSystem != null && (vitem.finfo.Attributes & FileAttributes.ReadOnly) != 0)
															{
																diskFileSystem.SetFileAttributes(vitem.finfo, FileAttributes.Normal);
																currentSrcFileSystem.DeleteFile(singleFileChangeDirectoryBeforeFileOperationElapsed ? vitem.finfo.Name : vitem.finfo.FullName);
															}
														}
														if (vitem.ParentDeleter != null)
														{
															lock (vitem.ParentDeleter)
															{
																// When a moved file is gone, the parent has one
																// child fewer. At zero, the parent and possibly its
																// ancestors are removed.
																vitem.ParentDeleter.ChildrenToWait--;
																DeleteDirectoryEmpty(vitem.ParentDeleter);
															}
														}
													}
												}
												return true;
											}
										}
										else
										{
											FileSystemProgressEventArgs ef = new FileSystemProgressEventArgs(null, TransferState.StartMovingItem, 0, 0, currentSrcFileSystem, vitem.finfo.FullName, vitem.finfo, currentDstFileSystem, destPath, null, null, 0, 0, vitem.finfo.Length, null);
											originalSrcFileSystem.OnProgress(ef);
											if (!ef.Skip)
											{
												// OverwriteAll skipped the earlier lookup, so
												// existence is checked here before the rename, which
												// would otherwise collide with the existing entry.
												if (options.FileExistsResolveAction == FileExistsResolveAction.OverwriteAll)
													fileAlreadyExists = (currentDstFileSystem.FileExists(destPath) || currentDstFileSystem.DirectoryExists(destPath));
												if (fileAlreadyExists)
												{
													if (vitem.finfo.IsDirectory)
														currentDstFileSystem.DeleteDirectory(destFile.FullName, true);
													else
														currentDstFileSystem.DeleteFile(destFile.FullName);
												}
												// Within one file system a move is a rename. No data
												// is copied, but the length is still added to the
												// statistics.
												currentSrcFileSystem.Rename(vitem.finfo.FullName, destPath);
												if (vitem.ParentDeleter != null)
												{
													lock (vitem.ParentDeleter)
													{
														vitem.ParentDeleter.ChildrenToWait--;
														if (options.DeleteEmptyDirectories)
															DeleteDirectoryEmpty(vitem.ParentDeleter);
													}
												}

												originalSrcFileSystem.LastTransferStatistics.BytesTransferred += vitem.finfo.Length;
												originalSrcFileSystem.LastTransferStatistics.FilesTransferred++;

												ef = new FileSystemProgressEventArgs(null, TransferState.ItemMoved, 0, 0, currentSrcFileSystem, vitem.finfo.FullName, vitem.finfo, currentDstFileSystem, destPath, null, null, 0, 0, vitem.finfo.Length, null);
												originalSrcFileSystem.OnProgress(ef);
												return true;
											}
										}
									}
								}

								originalSrcFileSystem.LastTransferStatistics.BytesSkipped += vitem.finfo.Length;
								originalSrcFileSystem.LastTransferStatistics.FilesSkipped++;
								if (originalSrcFileSystem != originalDstFileSystem)
								{
									originalDstFileSystem.LastTransferStatistics.FilesSkipped++;
									originalDstFileSystem.LastTransferStatistics.BytesSkipped += vitem.finfo.Length;
								}
								break;
							}
							catch (Exception ex)
							{
								XTrace.WriteLine(null, currentSrcFileSystem, System.Diagnostics.TraceEventType.Verbose, 0, string.Format("Error while transfer file '{0}': {1}", destPath, ex.Message), "FileSystem");
								// FileOperationExceptions, such as cancellations and confirmed
								// cancels, go straight out. Other errors are offered to the user.
								if (ex is FileOperationException)
									throw;

								string message = string.Format("Unable to transfer file '{0}'.", destPath);
								TransferConfirmEventArgs e = new TransferConfirmEventArgs(
									message
									, currentSrcFileSystem
									, vitem.finfo
									, currentDstFileSystem
									, destFile ?? currentDstFileSystem.CreateFileInfo(destPath, FileAttributes.Normal, vitem.finfo.Length, FileSystem.DefaultFileDateTime)
									, TransferConfirmNextActions.Cancel
									, TransferConfirmNextActions.Rename | TransferConfirmNextActions.Retry | TransferConfirmNextActions.Skip | TransferConfirmNextActions.Cancel
									, ex
									, TransferConfirmReason.FileTransferFailed);
								currentSrcFileSystem.OnTransferConfirm(currentSrcFileSystem, e);
								if (originalSrcFileSystem != originalDstFileSystem)
									currentDstFileSystem.OnTransferConfirm(currentDstFileSystem, e);
								if (e.NextAction == TransferConfirmNextActions.Retry)
								{
									retrying = true;
									continue;
								}
								if (e.NextAction == TransferConfirmNextActions.Rename)
								{
									// A rooted new name replaces the whole destination path. A
									// relative one replaces only the last segment.
									if (currentDstFileSystem.IsPathRooted(e.NewName))
										destPath = e.NewName;
									else
									{
										string path, name;
										FileSystemPath.SplitPath(destPath, out path, out name);
										destPath = currentDstFileSystem.CombinePath(path, e.NewName);
									}
									retrying = true;
									continue;
								}
								if (e.NextAction == TransferConfirmNextActions.Cancel)
									throw new FileOperationException(message, ex, FileOperationExceptionStatus.TransferFailed);

								originalSrcFileSystem.LastTransferStatistics.BytesSkipped += vitem.finfo.Length;
								originalSrcFileSystem.LastTransferStatistics.FilesSkipped++;
								if (originalSrcFileSystem != originalDstFileSystem)
								{
									originalDstFileSystem.LastTransferStatistics.FilesSkipped++;
									originalDstFileSystem.LastTransferStatistics.BytesSkipped += vitem.finfo.Length;
								}
								break;
							}
						}
					}
				}
				catch (Exception ex)
				{
				  XTrace.WriteLine(null, this, System.Diagnostics.TraceEventType.Verbose, 0, "Error: " + ex.Message, "FileSystem");
				  // In single-thread mode (ThreadID -1) errors go to the TransferFiles caller.
				  // Worker threads record them and stop instead.
				  if (ThreadID == -1)
					throw;
				  FileOperationException fex = ex as FileOperationException;
				  if (fex == null || fex.Status != FileOperationExceptionStatus.OperationCancelled)
				  {
					error = ex;
					return false;
				  }
				}
				return true;
			}

			void DeleteDirectoryEmpty(AsynchronousDirectoryDeleter parent)
			{
				// A directory is removed only when no children are pending. A successful removal
				// decrements the parent and may cascade upward.
				if (parent.ChildrenToWait <= 0)
				{
					if (currentSrcFileSystem.ChangeDirectoryBeforeFileOperation || currentSrcFileSystem.ChangeDirectoryBeforeListing)
					{
						string path = currentSrcFileSystem.GetDirectoryName(parent.finfo.FullName);
						if (path != srcCurDir)
						{
							srcCurDir = path;
							if (srcCurDir.Length > 0)
								currentSrcFileSystem.SetCurrentDirectory(srcCurDir);
						}
						try
						{
							// Failures are ignored, so a directory that still holds unmatched
							// files simply stays.
							currentSrcFileSystem.DeleteDirectory(parent.finfo.Name);
							if (parent.ParentDeleter != null)
							{
								parent.ParentDeleter.ChildrenToWait -= 1;
								DeleteDirectoryEmpty(parent.ParentDeleter);
							}
						}
						catch
						{
						}
					}
					else
					{
						try
						{
							currentSrcFileSystem.DeleteDirectory(parent.finfo.FullName);
							if (parent.ParentDeleter != null)
							{
								parent.ParentDeleter.ChildrenToWait -= 1;
								DeleteDirectoryEmpty(parent.ParentDeleter);
							}
						}
						catch
						{
						}
					}
				}
			}
		}

        #region StopThread, PauseThread, UnpauseThread
        /// <summary>
        /// Stops/completes a worker thread.
        /// </summary>
        public void StopThread()
        {
            threadState = ThreadState.Stopped;
            this.Cancel();
        }

        /// <summary>
        /// Pauses a worker thread.
        /// </summary>
        public void PauseThread()
        {
            threadState = ThreadState.Paused;
        }

        /// <summary>
        /// Checks if the thread is paused
        /// </summary>
        public bool IsThreadPaused()
        {
            return threadState == ThreadState.Paused;
        }

		/// <summary>
		/// Unpauses a worker thread.
		/// </summary>
		public void UnpauseThread()
		{
            if (threadState == ThreadState.Paused)
                threadState = ThreadState.Running;
		}

		private enum ThreadState { Running, Waiting, Paused, Stopped, Aborted }

		private ThreadState threadState = ThreadState.Running;
		#endregion

		/// <summary>
		/// Gets or sets the object used to marshal the asynchronous completion event-handler calls.
		/// </summary>
		[DefaultValue(null)]
		[Category("Behavior"), Description("Specifies the object used to marshal event-handler calls when they are rised.")]
		public ISynchronizeInvoke SynchronizingObject
		{
			get
			{
				// At design time the root component of the designer is taken as the marshalling
				// target when no object was set. Outside design mode a null value means events are
				// raised directly.
				if (m_syncObject == null && this.DesignMode)
				{
					IDesignerHost host = (IDesignerHost)GetService(typeof(IDesignerHost));
					if (host != null)
					{
						object baseComponent = host.RootComponent;
						if (baseComponent != null && baseComponent is ISynchronizeInvoke)
							m_syncObject = (ISynchronizeInvoke)baseComponent;
					}
				}

				return m_syncObject;
			}
			set
			{
				m_syncObject = value;
			}
		}
		private ISynchronizeInvoke m_syncObject;

        #region Synchronize
        /// <summary>
        /// Occurs when a file change is about to be tried while synchronizing files.
        /// </summary>
        [Description("Occurs when a file change is about to be tried while synchronizing files.")]
        public event SyncApplyingChangeEventHandler SyncApplyingChange;

        /// <summary>
        /// Raises the SyncApplyingChange event.
        /// </summary>
        /// <param name="e">The event arguments.</param>
        protected virtual void OnSyncApplyingChange(SyncApplyingChangeEventArgs e)
        {
            if (this.SyncApplyingChange != null)
                this.SyncApplyingChange(this, e);
        }

        /// <summary>
        /// Occurs when a file change is skipped while synchronizing files.
        /// </summary>
        [Description("Occurs when a file change is skipped while synchronizing files.")]
        public event SyncSkippedChangeEventHandler SyncSkippedChange;

        /// <summary>
        /// Raises the event SyncSkippedChange.
        /// </summary>
        /// <param name="e">The event arguments.</param>
        protected virtual void OnSyncSkippedChange(SyncSkippedChangeEventArgs e)
        {
            if (this.SyncSkippedChange != null)
                this.SyncSkippedChange(this, e);
        }

        /// <summary>
        /// Occurs when a file change has been applied while synchronizing files.
        /// </summary>
        [Description("Occurs when a file change has been applied while synchronizing files.")]
        public event SyncAppliedChangeEventHandler SyncAppliedChange;

        /// <summary>
        /// Raises the event SyncAppliedChange.
        /// </summary>
        /// <param name="e">The event arguments.</param>
        protected virtual void OnSyncAppliedChange(SyncAppliedChangeEventArgs e)
        {
            if (this.SyncAppliedChange != null)
                this.SyncAppliedChange(this, e);
        }

        /// <summary>
        /// This returns true when a handler on either side skipped the change. The source handler
        /// is asked first, and if it skips, the destination is not asked.
        /// </summary>
        private static bool OnSyncApplyingChange(SyncChangeType changeType, FileSystem sourceFileSystem, FileSystem destinationFileSystem, IFileInfo sourceFile, IFileInfo destinationFile)
        {
            SyncApplyingChangeEventArgs e = new SyncApplyingChangeEventArgs(changeType, sourceFile, destinationFile);
            if (sourceFileSystem != null)
            {
                sourceFileSystem.OnSyncApplyingChange(e);
                if (e.SkipChange)
                {
                    OnSyncSkippedChange(changeType, sourceFileSystem, destinationFileSystem, sourceFile, destinationFile);
                    return true;
                }
            }
            if (destinationFileSystem != null)
            {
                destinationFileSystem.OnSyncApplyingChange(e);
                if (e.SkipChange)
                {
                    OnSyncSkippedChange(changeType, sourceFileSystem, destinationFileSystem, sourceFile, destinationFile);
                    return true;
                }
            }
            return false;
        }

        private static void OnSyncAppliedChange(SyncChangeType changeType, FileSystem sourceFileSystem, FileSystem destinationFileSystem, IFileInfo sourceFile, IFileInfo destinationFile)
        {
            SyncAppliedChangeEventArgs e = new SyncAppliedChangeEventArgs(changeType, sourceFile, destinationFile);
            if (sourceFileSystem != null)
                sourceFileSystem.OnSyncAppliedChange(e);
            if (destinationFileSystem != null)
                destinationFileSystem.OnSyncAppliedChange(e);
        }

        private static void OnSyncSkippedChange(SyncChangeType changeType, FileSystem sourceFileSystem, FileSystem destinationFileSystem, IFileInfo sourceFile, IFileInfo destinationFile)
        {
            SyncSkippedChangeEventArgs e = new SyncSkippedChangeEventArgs(changeType, sourceFile, destinationFile);
            if (sourceFileSystem != null)
                sourceFileSystem.OnSyncSkippedChange(e);
            if (destinationFileSystem != null)
                destinationFileSystem.OnSyncSkippedChange(e);
        }

        private static void SynchronizeInternal(FileSystem sourceFileSystem, FileSystem destinationFileSystem, string oldSrcDir, string sourceDirectory, string oldDestDir, string destDirectoryFullPath, SyncOptions options)
        {
            // Both maps are keyed by the entry name only. This works because each call compares a
            // single directory level, and recursion covers the subdirectories.
            Dictionary<string, IFileInfo> destItems = new Dictionary<string, IFileInfo>();
            Dictionary<string, IFileInfo> srcItems = new Dictionary<string, IFileInfo>();

            bool changeDirectoryBeforeListingSrc = sourceFileSystem.ChangeDirectoryBeforeListing || sourceFileSystem.ChangeDirectoryBeforeFileOperation;
            bool changeDirectoryBeforeListingDest = destinationFileSystem.ChangeDirectoryBeforeListing || destinationFileSystem.ChangeDirectoryBeforeFileOperation;

            IFileInfoCollection destFiles;
            if (changeDirectoryBeforeListingDest)
            {
                destinationFileSystem.SetCurrentDirectory(destDirectoryFullPath);
                destFiles = destinationFileSystem.ListDirectory(options.SearchConditions, true);
            }
            else
                destFiles = destinationFileSystem.ListDirectory(destDirectoryFullPath, options.SearchConditions, true);
            foreach (IFileInfo file in destFiles)
            {
                // Links on the destination are left out of the comparison, so they are neither
                // matched nor deleted.
                if (!file.IsSymlink)
                    destItems.Add(file.Name, file);
            }

            IFileInfoCollection srcFiles;
            if (changeDirectoryBeforeListingSrc)
            {
                sourceFileSystem.SetCurrentDirectory(sourceDirectory);
                srcFiles = sourceFileSystem.ListDirectory(options.SearchConditions, true);
            }
            else
                srcFiles = sourceFileSystem.ListDirectory(sourceDirectory, options.SearchConditions, true);
            foreach (IFileInfo srcFile in srcFiles)
            {
                if (destinationFileSystem.IsCancelling2() || sourceFileSystem.IsCancelling2())
                    throw new FileOperationException("The operation was cancelled.", FileOperationExceptionStatus.OperationCancelled);

                srcItems.Add(srcFile.Name, srcFile);
                string destinationItemName = destinationFileSystem.CombinePath(destDirectoryFullPath, srcFile.Name);
                IFileInfo destFile;
                destItems.TryGetValue(srcFile.Name, out destFile);
                if (destFile == null)
                {
                    SyncChangeType syncCreateChange = SyncChangeType.Create;
                    bool createApplyChange = srcFile.IsFile || (srcFile.IsDirectory && options.Recursive);
                    if (createApplyChange && !FileSystem.OnSyncApplyingChange(syncCreateChange, sourceFileSystem, destinationFileSystem, srcFile, destFile))
                    {
                        if (srcFile.IsFile)
                        {
                            // When the source works relative to its current directory, only the
                            // bare name is passed and the file information is rebuilt.
                            IFileInfo srcFileForTransfer = changeDirectoryBeforeListingSrc ? null : srcFile;
                            string srcFilePathForTransfer = changeDirectoryBeforeListingSrc ? srcFile.Name : null;
                            string destFilePathForTransfer = changeDirectoryBeforeListingDest ? srcFile.Name : destinationItemName;

                            sourceFileSystem.CopyTo(srcFileForTransfer, srcFilePathForTransfer, srcFile.Length, destinationFileSystem, destFilePathForTransfer);
                        }
                        else if (srcFile.IsDirectory && options.Recursive)
                        {
                            // A new directory is copied whole, overwriting files, skipping links,
                            // and using the sync search conditions. The flag routes each file
                            // through the sync change events.
                            TransferOptions transferOptions = new TransferOptions(false, true, true, options.SearchConditions, FileExistsResolveAction.OverwriteAll, SymlinksResolveAction.Skip, options.SyncFileDateTime);
                            transferOptions.UseTwoFileSystemsDirectoryStructure = true;
                            FileSystem.TransferFiles(sourceFileSystem, srcFile.FullName, (IFileInfo[])null, destinationFileSystem, destinationItemName, transferOptions);
                        }
                        if (srcFile.IsFile && options.SyncFileDateTime)
                        {
                            try
                            {
                                if (destinationFileSystem.ChangeDirectoryBeforeFileOperation || destinationFileSystem.ChangeDirectoryBeforeListing)
                                    destinationFileSystem.SetLastWriteTime(srcFile.Name, srcFile.LastWriteTime);
                                else
                                    destinationFileSystem.SetLastWriteTime(destinationItemName, srcFile.LastWriteTime);
                            }
                            catch
                            {
                                // A time update that fails once turns the option off for the rest
                                // of the sync.
                                options.SyncFileDateTime = false;
                            }
                        }
                        if (createApplyChange)
                            FileSystem.OnSyncAppliedChange(syncCreateChange, sourceFileSystem, destinationFileSystem, srcFile, destFile);
                    }

                }
                else if (srcFile.IsFile)
                {
                    FileComparer comparer = options.Comparer;
                    if (comparer == null)
                        throw new FileOperationException("Comparer in SyncOptions is null reference.", FileOperationExceptionStatus.InvalidOperation);

                    long length = (srcFile.Length > destFile.Length) ? srcFile.Length : destFile.Length;
                    FileSystemProgressEventArgs ec = new FileSystemProgressEventArgs(null, TransferState.StartComparingFile, 0, 0, sourceFileSystem, srcFile.FullName, srcFile, destinationFileSystem, destFile.FullName, destFile, null, 0, 0, length, null);
                    sourceFileSystem.OnProgress(ec);
                    if (ec.Skip)
                        continue;
                    // Handlers may answer the comparison themselves. Equal skips the file, and
                    // NotEqual or Resumable goes straight to the transfer. With no answer, the
                    // destination is asked next and then the comparer decides.
                    if (ec.ComparisonResult != FileComparisonResult.NotEqual && ec.ComparisonResult != FileComparisonResult.Resumable)
                    {
                        if (ec.ComparisonResult == FileComparisonResult.Equal)
                            continue;
                        destinationFileSystem.OnProgress(ec);
                        if (ec.Skip)
                            continue;
                        if (ec.ComparisonResult != FileComparisonResult.NotEqual && ec.ComparisonResult != FileComparisonResult.Resumable)
                        {
                            if (ec.ComparisonResult == FileComparisonResult.Equal)
                                continue;
                            ec = new FileSystemProgressEventArgs(null, TransferState.FileCompared, 0, 0, sourceFileSystem, srcFile.FullName, srcFile, destinationFileSystem, destFile.FullName, destFile, null, 0, 0, length, null);
                            ec.ComparisonResult = comparer.Compare(destFile, srcFile);
                            sourceFileSystem.OnProgress(ec);
                            destinationFileSystem.OnProgress(ec);
                        }
                    }
                    if (ec.ComparisonResult != FileComparisonResult.Equal)
                    {
                        IFileInfo srcFileForTransfer = changeDirectoryBeforeListingSrc ? null : srcFile;
                        string srcFilePathForTransfer = changeDirectoryBeforeListingSrc ? srcFile.Name : null;
                        string destFilePathForTransfer = changeDirectoryBeforeListingDest ? srcFile.Name : destinationItemName;
                        SyncChangeType syncChange = SyncChangeType.Update;

                        if (!FileSystem.OnSyncApplyingChange(syncChange, sourceFileSystem, destinationFileSystem, srcFile, destFile))
                        {
                            switch (ec.ComparisonResult)
                            {
                                case FileComparisonResult.NotEqual:
                                    sourceFileSystem.CopyTo(srcFileForTransfer, srcFilePathForTransfer, srcFile.Length, destinationFileSystem, destFilePathForTransfer);
                                    break;
                                case FileComparisonResult.Resumable:
                                    // A resumable file continues at the destination's current
                                    // length on both sides.
                                    sourceFileSystem.CopyTo(srcFileForTransfer, srcFilePathForTransfer, srcFile.Length, destinationFileSystem, destFilePathForTransfer, destFile.Length, destFile.Length);
                                    break;
                            }
                            if (srcFile.IsFile && options.SyncFileDateTime)
                            {
                                try
                                {
                                    if (destinationFileSystem.ChangeDirectoryBeforeFileOperation || destinationFileSystem.ChangeDirectoryBeforeListing)
                                        destinationFileSystem.SetLastWriteTime(srcFile.Name, srcFile.LastWriteTime);
                                    else
                                        destinationFileSystem.SetLastWriteTime(destinationItemName, srcFile.LastWriteTime);
                                }
                                catch
                                {
                                    options.SyncFileDateTime = false;
                                }
                            }
                            FileSystem.OnSyncAppliedChange(syncChange, sourceFileSystem, destinationFileSystem, srcFile, destFile);
                        }
                    }
                }
                else if (srcFile.IsDirectory && options.Recursive)
                    SynchronizeInternal(sourceFileSystem, destinationFileSystem, sourceDirectory, srcFile.FullName, destDirectoryFullPath, destinationItemName, options);
            }

            foreach (IFileInfo destFile in destItems.Values)
            {
                if (destinationFileSystem.IsCancelling2() || sourceFileSystem.IsCancelling2())
                    throw new FileOperationException("The operation was cancelled.", FileOperationExceptionStatus.OperationCancelled);

                // Only destination entries that match the search conditions and are missing at the
                // source are deleted. Unmatched files are kept.
                if (!srcItems.ContainsKey(destFile.Name) && destFile.Matches(options.SearchConditions))
                {
                    if (!FileSystem.OnSyncApplyingChange(SyncChangeType.Delete, sourceFileSystem, destinationFileSystem, null, destFile))
                    {
                        if (destFile.IsFile)
                        {
                            if (changeDirectoryBeforeListingDest)
                                destinationFileSystem.DeleteFile(destFile.Name);
                            else
                                destinationFileSystem.DeleteFile(destinationFileSystem.CombinePath(destDirectoryFullPath, destFile.Name));
                        }
                        else if (destFile.IsDirectory)
                        {
                            if (changeDirectoryBeforeListingDest)
                                destinationFileSystem.DeleteDirectoryEx(destFile.Name, true, true, null, true);
                            else
                                destinationFileSystem.DeleteDirectoryEx(destinationFileSystem.CombinePath(destDirectoryFullPath, destFile.Name), true, true, null, true);
                        }
                        FileSystem.OnSyncAppliedChange(SyncChangeType.Delete, sourceFileSystem, destinationFileSystem, null, destFile);
                    }
                }
            }

            // The directories are restored after the listings changed them. On an exception, the
            // public Synchronize restores them instead.
            if (destinationFileSystem.ChangeDirectoryBeforeFileOperation || destinationFileSystem.ChangeDirectoryBeforeListing)
                destinationFileSystem.SetCurrentDirectory(oldDestDir);
            if (sourceFileSystem.ChangeDirectoryBeforeFileOperation || sourceFileSystem.ChangeDirectoryBeforeListing)
                sourceFileSystem.SetCurrentDirectory(oldSrcDir);
        }

        /// <summary>
        /// Synchronize files from a source directory on the current file system with a directory on the local disk.
        /// </summary>
        /// <param name="sourceDirectory">The source file path where source files are located, on the source file system. To get a report about which files get transferred, use the FileSystem.Progress event.</param>
        /// <param name="localDirectory">The destination path on the local disk where downloaded files will be copied or the source files if sourceIsMaster is false. To get a report about which files get transferred, use the FileSystem.Progress event.</param>
        /// <param name="sourceIsMaster">true if the current file system holds the master files; otherwise false.</param>
        /// <param name="syncOptions">File transfer options (SearchCondition, Recursive...) and also indicate file compare mode (Size, Date..). For better control over the file transfers, use the SearchCondition property and null to transfer all files.</param>
        public void Synchronize(string sourceDirectory
            , string localDirectory
            , bool sourceIsMaster
            , SyncOptions syncOptions)
        {
          Synchronize(this, DiskFileSystem.Default, sourceDirectory, localDirectory, sourceIsMaster, syncOptions);
        }

        /// <summary>
        /// Synchronize files from a source directory on the current file system with a destination directory on another destination file system.
        /// </summary>
        /// <param name="destination">The destination file system to read from during the Synchronization.</param>
        /// <param name="sourceDirectory">The source file path where source files are located, on the source file system. To get a report about which files get transferred, use the FileSystem.Progress event.</param>
        /// <param name="destDirectory">The destination path on the destination file system where downloaded files will be copied or the source files if sourceIsMaster is false. To get a report about which files get transferred, use the FileSystem.Progress event.</param>
        /// <param name="sourceIsMaster">true if the current file system holds the master files; otherwise false.</param>
        /// <param name="syncOptions">File transfer options (SearchCondition, Recursive...) and also indicate file compare mode (Size, Date..). For better control over the file transfers, use the SearchCondition property and null to transfer all files.</param>
        public void Synchronize(FileSystem destination
            , string sourceDirectory
            , string destDirectory
            , bool sourceIsMaster
            , SyncOptions syncOptions)
        {
            Synchronize(this, destination, sourceDirectory, destDirectory, sourceIsMaster, syncOptions);
        }

        /// <summary>
        /// Synchronize files from a source directory on one file system with a destination directory on another destination file system.
        /// </summary>
        /// <param name="source">The source file system to read from during the Synchronization.</param>
        /// <param name="destination">The destination file system to read from during the Synchronization.</param>
        /// <param name="sourceDirectory">The source path where source files are located, on the source file system. To get a report about which files get transferred, use the FileSystem.Progress event.</param>
        /// <param name="destDirectory">The destination path on the destination file system where downloaded files will be copied or the source files if sourceIsMaster is false. To get a report about which files get transferred, use the FileSystem.Progress event.</param>
        /// <param name="sourceIsMaster">true if the source file system holds the master files; otherwise false.</param>
        /// <param name="syncOptions">File transfer options (SearchCondition, Recursive...) and also indicate file compare mode (Size, Date..). For better control over the file transfers, use the SearchCondition property and null to transfer all files.</param>
        public static void Synchronize(FileSystem source, FileSystem destination, string sourceDirectory, string destDirectory, bool sourceIsMaster, SyncOptions syncOptions)
        {
            if (syncOptions == null)
                throw new ArgumentNullException("syncOptions");

            if (source == null)
                throw new ArgumentNullException("source");
            if (destination == null)
                throw new ArgumentNullException("destination");

            FileSystemPath.ValidateLocalPathCanBeEmpty(destDirectory, "destDirectory");
            FileSystemPath.ValidateRemotePathCanBeEmpty(sourceDirectory, "sourceDirectory");

            string oldSrcRemoteDirectory = null;
            if (source.ChangeDirectoryBeforeFileOperation || source.ChangeDirectoryBeforeListing)
                oldSrcRemoteDirectory = source.GetCurrentDirectory();

            // An empty or blank path means the current directory. A relative path is resolved
            // against it.
            if (sourceDirectory.Trim().Length == 0)
            {
                if (oldSrcRemoteDirectory == null)
                    oldSrcRemoteDirectory = source.GetCurrentDirectory();
                sourceDirectory = oldSrcRemoteDirectory;
            }
            else if (!source.IsPathRooted(sourceDirectory))
            {
                if (oldSrcRemoteDirectory == null)
                    oldSrcRemoteDirectory = source.GetCurrentDirectory();
                sourceDirectory = source.CombinePath(oldSrcRemoteDirectory, sourceDirectory);
            }

            string oldDestLocalDirectory = null;
            if (destination.ChangeDirectoryBeforeFileOperation || destination.ChangeDirectoryBeforeListing)
                oldDestLocalDirectory = destination.GetCurrentDirectory();
            if (destDirectory.Trim().Length == 0)
            {
                if (oldDestLocalDirectory == null)
                    oldDestLocalDirectory = destination.GetCurrentDirectory();
                destDirectory = oldDestLocalDirectory;
            }
            else if (!destination.IsPathRooted(destDirectory))
            {
                if (oldDestLocalDirectory == null)
                    oldDestLocalDirectory = destination.GetCurrentDirectory();
                destDirectory = destination.CombinePath(oldDestLocalDirectory, destDirectory);
            }

            source.BeginLoop();
            destination.BeginLoop();
            try
            {
                // When the source is not the master, the roles are swapped and the local side
                // becomes the source.
                if (sourceIsMaster)
                    SynchronizeInternal(source, destination, oldSrcRemoteDirectory, sourceDirectory, oldDestLocalDirectory, destDirectory, syncOptions);
                else
                    SynchronizeInternal(destination, source, oldDestLocalDirectory, destDirectory, oldSrcRemoteDirectory, sourceDirectory, syncOptions);
            }
            catch
            {
                if (source.ChangeDirectoryBeforeFileOperation || source.ChangeDirectoryBeforeListing)
                {
                    try { source.SetCurrentDirectory(oldSrcRemoteDirectory); }
                    catch { }
                }
                if (destination.ChangeDirectoryBeforeFileOperation || destination.ChangeDirectoryBeforeListing)
                {
                    try { destination.SetCurrentDirectory(oldDestLocalDirectory); }
                    catch { }
                }
                throw;
            }
            finally
            {
                source.EndLoop();
                destination.EndLoop();
            }
        }
        #region AsyncSynchronize
        /// <summary>
        /// Occurs after a BeginSynchronize call has been completed.
        /// </summary>
        [Description("Occurs after a BeginSynchronize call has been completed.")]
        public event EventHandler<AsyncMethodCompletedEventArgs> SynchronizeCompleted;

        /// <summary>
        /// Raises the OnSynchronizeCompleted event.
        /// </summary>
        /// <param name="asyncResult">An object used to represent the status of an asynchronous operation.</param>
        protected virtual void OnSynchronizeCompleted(IAsyncResult asyncResult)
        {
            if (this.SynchronizeCompleted != null)
            {
                if (m_syncObject != null)
                    m_syncObject.BeginInvoke(this.SynchronizeCompleted, new object[] { this, new AsyncMethodCompletedEventArgs(asyncResult) });
                else
                    this.SynchronizeCompleted(this, new AsyncMethodCompletedEventArgs(asyncResult));
            }
        }

        /// <summary>
        /// Begins an asynchronous call to synchronize files from a source directory on the current file system with a directory on the local disk.
        /// </summary>
        /// <param name="sourceDirectory">The source file path where source files are located, on the source file system. To get a report about which files get transferred, use the FileSystem.Progress event</param>
        /// <param name="destDirectory">The destination path on the local disk. To get a report about which files get transferred, use the FileSystem.Progress event.</param>
        /// <param name="sourceIsMaster">true if the current file system holds the master files; otherwise false.</param>
        /// <param name="syncOptions">File transfer options (SearchCondition, Recursive...) and also indicate file compare mode (Size, Date..). For better control over the file transfers, use the SearchCondition property and null to transfer all files.</param>
        /// <param name="callback">An optional asynchronous callback, to be called when the operation is complete.</param>
        /// <param name="state">A user-provided object that distinguishes this particular asynchronous request from other requests.</param>
        /// <returns>An object used to represent the status of an asynchronous operation.</returns>
        public IAsyncResult BeginSynchronize(string sourceDirectory, string destDirectory, bool sourceIsMaster, SyncOptions syncOptions, AsyncCallback callback, object state)
        {
            return BeginSynchronize(DiskFileSystem.Default, sourceDirectory, destDirectory, sourceIsMaster, syncOptions, callback, state);
        }

        /// <summary>
        /// Begins an asynchronous call to synchronize files from a source directory on the current file system with a directory on the local disk using OnSynchronizeCompleted as default completion method.
        /// </summary>
        /// <param name="sourceDirectory">The source file path where source files are located, on the source file system. To get a report about which files get transferred, use the FileSystem.Progress event.</param>
        /// <param name="destDirectory">The destination path on the local disk. To get a report about which files get transferred, use the FileSystem.Progress event.</param>
        /// <param name="sourceIsMaster">true if the current file system holds the master files; otherwise false.</param>
        /// <param name="syncOptions">File transfer options (SearchCondition, Recursive...) and also indicate file compare mode (Size, Date..). For better control over the file transfers, use the SearchCondition property and null to transfer all files.</param>
        /// <param name="state">A user-provided object that distinguishes this particular asynchronous request from other requests.</param>
        /// <returns>An object used to represent the status of an asynchronous operation.</returns>
        public IAsyncResult BeginSynchronize(string sourceDirectory, string destDirectory, bool sourceIsMaster, SyncOptions syncOptions, object state)
        {
            return BeginSynchronize(DiskFileSystem.Default, sourceDirectory, destDirectory, sourceIsMaster, syncOptions, new AsyncCallback(this.OnSynchronizeCompleted), state);
        }

        /// <summary>
        /// Begins an asynchronous call to synchronize files from a source directory on the current file system with a directory on the local disk using OnSynchronizeCompleted as default completion method.
        /// </summary>
        /// <param name="sourceDirectory">The source file path where source files are located, on the source file system. To get a report about which files get transferred, use the FileSystem.Progress event.</param>
        /// <param name="destDirectory">The destination path on the local disk. To get a report about which files get transferred, use the FileSystem.Progress event.</param>
        /// <param name="sourceIsMaster">true if the current file system holds the master files; otherwise false.</param>
        /// <param name="syncOptions">File transfer options (SearchCondition, Recursive...) and also indicate file compare mode (Size, Date..). For better control over the file transfers, use the SearchCondition property and null to transfer all files.</param>
        /// <returns>An object used to represent the status of an asynchronous operation.</returns>
        public IAsyncResult BeginSynchronize(string sourceDirectory, string destDirectory, bool sourceIsMaster, SyncOptions syncOptions)
        {
            return BeginSynchronize(DiskFileSystem.Default, sourceDirectory, destDirectory, sourceIsMaster, syncOptions, new AsyncCallback(this.OnSynchronizeCompleted), null);
        }

        /// <summary>
        /// Begins an asynchronous call to synchronize files from a source directory on the current file system with a destination directory on another destination file system.
        /// </summary>
        /// <param name="destination">The destination file system to read from during the Synchronization.</param>
        /// <param name="sourceDirectory">The source file path where source files are located, on the source file system. To get a report about which files get transferred, use the FileSystem.Progress event.</param>
        /// <param name="destDirectory">The destination path on the destination file system. To get a report about which files get transferred, use the FileSystem.Progress event.</param>
        /// <param name="sourceIsMaster">true if the current file system holds the master files; otherwise false.</param>
        /// <param name="syncOptions">File transfer options (SearchCondition, Recursive...) and also indicate file compare mode (Size, Date..). For better control over the file transfers, use the SearchCondition property and null to transfer all files.</param>
        /// <param name="callback">An optional asynchronous callback, to be called when the operation is complete.</param>
        /// <param name="state">A user-provided object that distinguishes this particular asynchronous request from other requests.</param>
        /// <returns>An object used to represent the status of an asynchronous operation.</returns>
        public IAsyncResult BeginSynchronize(FileSystem destination, string sourceDirectory, string destDirectory, bool sourceIsMaster, SyncOptions syncOptions, AsyncCallback callback, object state)
        {
            return this.BeginMethod(callback, state, FileSystemMethods.SynchronizeMethod, destination, sourceDirectory, destDirectory, sourceIsMaster, syncOptions);
        }

        /// <summary>
        /// Begins an asynchronous call to synchronize files from a source directory on the current file system with a destination directory on another destination file system using OnSynchronizeCompleted as default completion method.
        /// </summary>
        /// <param name="destination">The destination file system to read from during the Synchronization.</param>
        /// <param name="sourceDirectory">The source file path where source files are located, on the source file system. To get a report about which files get transferred, use the FileSystem.Progress event.</param>
        /// <param name="destDirectory">The destination path on the destination file system. To get a report about which files get transferred, use the FileSystem.Progress event.</param>
        /// <param name="sourceIsMaster">true if the current file system holds the master files; otherwise false.</param>
        /// <param name="syncOptions">File transfer options (SearchCondition, Recursive...) and also indicate file compare mode (Size, Date..). For better control over the file transfers, use the SearchCondition property and null to transfer all files.</param>
        /// <param name="state">A user-provided object that distinguishes this particular asynchronous request from other requests.</param>
        /// <returns>An object used to represent the status of an asynchronous operation.</returns>
        public IAsyncResult BeginSynchronize(FileSystem destination, string sourceDirectory, string destDirectory, bool sourceIsMaster, SyncOptions syncOptions, object state)
        {
            return this.BeginSynchronize(destination, sourceDirectory, destDirectory, sourceIsMaster, syncOptions, new AsyncCallback(this.OnSynchronizeCompleted), state);
        }

        /// <summary>
        /// Begins an asynchronous call to synchronize files from a source directory on the current file system with a destination directory on another destination file system using OnSynchronizeCompleted as default completion method.
        /// </summary>
        /// <param name="destination">The destination file system to read from during the Synchronization.</param>
        /// <param name="sourceDirectory">The source file path where source files are located, on the source file system. To get a report about which files get transferred, use the FileSystem.Progress event.</param>
        /// <param name="destDirectory">The destination path on the destination file system. To get a report about which files get transferred, use the FileSystem.Progress event.</param>
        /// <param name="sourceIsMaster">true if the current file system holds the master files; otherwise false.</param>
        /// <param name="syncOptions">File transfer options (SearchCondition, Recursive...) and also indicate file compare mode (Size, Date..). For better control over the file transfers, use the SearchCondition property and null to transfer all files.</param>
        /// <returns>An object used to represent the status of an asynchronous operation.</returns>
        public IAsyncResult BeginSynchronize(FileSystem destination, string sourceDirectory, string destDirectory, bool sourceIsMaster, SyncOptions syncOptions)
        {
            return this.BeginSynchronize(destination, sourceDirectory, destDirectory, sourceIsMaster, syncOptions, new AsyncCallback(this.OnSynchronizeCompleted), null);
        }

        /// <summary>
        ///  Completes a call to BeginSynchronize.
        /// </summary>
        /// <param name="asyncResult">An object used to represent the status of an asynchronous operation.</param>
        public void EndSynchronize(IAsyncResult asyncResult)
        {
            this.EndMethod(asyncResult, FileSystemMethods.SynchronizeMethod);
        }
        #endregion.
        #endregion Synchronize

    /// <summary>
    /// This returns true only when this call opened the connection, so the caller knows to close
    /// it. If authentication fails, the new connection is closed before the exception propagates.
    /// </summary>
    private static bool ConnectIfNeeded(IFileSystem remoteFileSystem, object[] srcConnectionParameters, object[] srcAuthenticationParameters)
    {
      IRemoteFileSystem rfs = remoteFileSystem as IRemoteFileSystem;
      if (rfs == null)
        return false;

      bool result;
      if (!rfs.IsConnected)
      {
        if (srcConnectionParameters != null && srcConnectionParameters.Length > 0)
          rfs.Connect(srcConnectionParameters);
        else
          rfs.Connect(rfs.GetConnectionParameters());
        try
        {
          if (srcAuthenticationParameters != null && srcAuthenticationParameters.Length > 0)
            rfs.Authenticate(srcAuthenticationParameters);
          else
            rfs.Authenticate(rfs.GetAuthenticationParameters());
          result = true;
        }
        catch
        {
          rfs.Disconnect();
          throw;
        }
      }
      else
        return false;
      return result;
    }

    private static void BuildFileTransferBuild(FileSystem sourceFileSystem, FileSystem destinationFileSystem, AsynchronousDirectoryDeleter parent, string directoryPath, AsynchronousFileTransferer transferer)
    {
        FileSystemProgressEventArgs ef = new FileSystemProgressEventArgs(null, TransferState.BuildingDirectoryStructure, 0, 0, sourceFileSystem, directoryPath, null, destinationFileSystem, null, null, null, 0, 0, 0, null);
        sourceFileSystem.OnProgress(ef);
        destinationFileSystem.OnProgress(ef);
        // A Skip on the building event leaves this directory and everything below it out of the
        // queue.
        if (ef.Skip)
            return;

        IFileInfoCollection files;
        if (sourceFileSystem.ChangeDirectoryBeforeListing)
        {
            sourceFileSystem.SetCurrentDirectory(directoryPath);
            files = sourceFileSystem.ListDirectory(transferer.Options.SearchCondition, transferer.Options.Recursive);
        }
        else
            files = sourceFileSystem.ListDirectory(directoryPath, transferer.Options.SearchCondition, transferer.Options.Recursive);
        foreach (IFileInfo finfo in files)
        {
            if (destinationFileSystem.IsCancelling2() || sourceFileSystem.IsCancelling2())
                throw new FileOperationException("The operation was cancelled.", FileOperationExceptionStatus.OperationCancelled);
            // Files are queued before subdirectories, so a directory's files are handled before
            // its children in queue order. Links found while building are left out.
            if (!finfo.IsSymlink && !finfo.IsDirectory)
                transferer.CreateDirectoryDeleter(finfo, parent, false);
        }
        if (transferer.Options.Recursive)
        {
            foreach (IFileInfo finfo in files)
            {
                if (destinationFileSystem.IsCancelling2() || sourceFileSystem.IsCancelling2())
                    throw new FileOperationException("The operation was cancelled.", FileOperationExceptionStatus.OperationCancelled);
                if (!finfo.IsDirectory)
                    continue;
                AsynchronousDirectoryDeleter ad = new AsynchronousDirectoryDeleter(finfo, parent, false);
                transferer.CreateDirectoryDeleter(ad);
                if (parent != null)
                    parent.ChildrenToWait++;
                // Without a prebuilt tree, only the subdirectory itself is queued. Its contents
                // are listed later by the worker that takes it.
                if (transferer.Options.BuildDirectoryTreeBeforeTransfer && !transferer.Options.UseSameFileSystemDirectoryStructure)
                    FileSystem.BuildFileTransferBuild(sourceFileSystem, destinationFileSystem, ad, finfo.FullName, transferer);
            }
        }
    }

    /// <summary>
    /// Transfers files from the specified directory on the specified source file system to the specified destination file system, using the specified file transfer options.
    /// </summary>
    /// <param name="sourceFileSystem">The source file system to read from.</param>
    /// <param name="sourceDirectoryPath">Specifies the source directory to read from.</param>
    /// <param name="sourceFilesToTransfer">An array of specific files on the source file system to transfer, or null to transfer all files that match the search conditions of the source file system at the specified path.</param>
    /// <param name="destinationFileSystem">The destination file system to transfer to.</param>
    /// <param name="destinationDirectoryPath">Specifies the destination directory to transfer to.</param>
    /// <param name="options">TransferOptions object that indicates what to transfer.</param>
    public static void TransferFiles(FileSystem sourceFileSystem, string sourceDirectoryPath, IFileInfo[] sourceFilesToTransfer, FileSystem destinationFileSystem, string destinationDirectoryPath, TransferOptions options)
    {
        FileSystem.TransferFiles(sourceFileSystem, sourceDirectoryPath, sourceFilesToTransfer, destinationFileSystem, destinationDirectoryPath, options, 0, false);
    }

    /// <summary>
    /// Transfers the named files from the specified directory on the specified source file system to the specified destination file system, using the specified file transfer options.
    /// </summary>
    /// <param name="sourceFileSystem">The source file system to read from.</param>
    /// <param name="sourceDirectoryPath">Specifies the source directory to read from.</param>
    /// <param name="sourceFilesToTransfer">Names or paths of specific files on the source file system to transfer, or null to transfer all files that match the search conditions.</param>
    /// <param name="destinationFileSystem">The destination file system to transfer to.</param>
    /// <param name="destinationDirectoryPath">Specifies the destination directory to transfer to.</param>
    /// <param name="options">TransferOptions object that indicates what to transfer.</param>
    public static void TransferFiles(FileSystem sourceFileSystem, string sourceDirectoryPath, string[] sourceFilesToTransfer, FileSystem destinationFileSystem, string destinationDirectoryPath, TransferOptions options)
    {
        FileSystem.TransferFiles(sourceFileSystem, sourceDirectoryPath, sourceFilesToTransfer, destinationFileSystem, destinationDirectoryPath, options, 0, false);
    }

    /// <summary>
    /// Transfers files from the specified directory on the specified source file system to the specified destination file system, using the specified file transfer options and using one or more threads to transfer files.
    /// </summary>
    /// <param name="sourceFileSystem">The source file system to read from.</param>
    /// <param name="sourceDirectoryPath">Specifies the source directory to read from.</param>
    /// <param name="sourceFilesToTransfer">An array of specific files on the source file system to transfer, or null to transfer all files that match the search conditions of the source file system at the specified path.</param>
    /// <param name="destinationFileSystem">The destination file system to transfer to.</param>
    /// <param name="destinationDirectoryPath">Specifies the destination directory to transfer to.</param>
    /// <param name="options">TransferOptions object that indicates what to transfer.</param>
    /// <param name="threads">Number of threads to run to transfer the file(s).</param>
    /// <param name="waitForThreads">true to wait for all threads to exit.</param>
    /// <returns>An array containing all file systems that were used during the transfer (useful if you need to know which threads did use which files).</returns>
    public static SourceDestinationFileSystemsPair[] TransferFiles(FileSystem sourceFileSystem, string sourceDirectoryPath, string[] sourceFilesToTransfer, FileSystem destinationFileSystem, string destinationDirectoryPath, TransferOptions options, int threads, bool waitForThreads)
    {
      return TransferFiles(sourceFileSystem, sourceDirectoryPath, null, sourceFilesToTransfer, destinationFileSystem, destinationDirectoryPath, options, threads, waitForThreads);
    }

    /// <summary>
    /// Transfers files from a directory.
    /// </summary>
    /// <param name="sourceFileSystem">The source file system to read from.</param>
    /// <param name="sourceDirectoryPath">Specifies the source directory to read from.</param>
    /// <param name="sourceFilesToTransfer">An array of specific files on the source file system to transfer, or null to transfer all files that match the search conditions of the source file system at the specified path.</param>
    /// <param name="destinationFileSystem">The destination file system to transfer to.</param>
    /// <param name="destinationDirectoryPath">Specifies the destination directory to transfer to.</param>
    /// <param name="options">TransferOptions object that indicates what to transfer.</param>
    /// <param name="threads">Number of threads to run to transfer the file(s).</param>
    /// <param name="waitForThreads">true to wait for all threads to exit.</param>
    /// <returns>An array containing all file systems that were used during the transfer (useful if you need to know which threads did use which files).</returns>
    public static SourceDestinationFileSystemsPair[] TransferFiles(FileSystem sourceFileSystem, string sourceDirectoryPath, IFileInfo[] sourceFilesToTransfer, FileSystem destinationFileSystem, string destinationDirectoryPath, TransferOptions options, int threads, bool waitForThreads)
	{
	    return TransferFiles(sourceFileSystem, sourceDirectoryPath, sourceFilesToTransfer, null, destinationFileSystem, destinationDirectoryPath, options, threads, waitForThreads);
	}

    private static void PreprocessSourceDirectoryPath(ref string sdpath, TransferOptions options)
    {
        if (sdpath.IndexOfAny(FileSystemPath.SearchConditionChars) != -1)
        {
            string path, name;
            FileSystemPath.SplitPath(sdpath, out path, out name);
            sdpath = path;
            if (name != "*" && name != "*.*")
            {
                if (options.SearchCondition == null)
                    options.SearchCondition = new NameSearchCondition(name);
                else if (options.SearchConditionCombinedWithMasksInSourcePath)
                    options.SearchCondition = new AndSearchCondition(options.SearchCondition, new NameSearchCondition(name));
                else
                    options.SearchCondition = new OrSearchCondition(options.SearchCondition, new NameSearchCondition(name));
            }
        }
    }

    private static SourceDestinationFileSystemsPair[] TransferFiles(FileSystem sourceFileSystem, string sourceDirectoryPath, IFileInfo[] sourceFilesToTransferFileInfo, string[] sourceFilesToTransferString, FileSystem destinationFileSystem, string destinationDirectoryPath, TransferOptions options, int threads, bool waitForThreads)
    {
	    if (sourceFileSystem == null)
            throw new ArgumentNullException("sourceFileSystem");

        if (destinationFileSystem == null)
          throw new ArgumentNullException("destinationFileSystem");

        sourceFileSystem.ValidatePathCanBeEmpty(sourceDirectoryPath, "sourceDirectoryPath");
        destinationFileSystem.ValidatePathCanBeEmpty(destinationDirectoryPath, "destinationDirectoryPath");

        sourceFileSystem.LastTransferStatistics.FilesTransferred = 0;
        sourceFileSystem.LastTransferStatistics.BytesTransferred = 0;
        sourceFileSystem.LastTransferStatistics.FilesSkipped = 0;
        sourceFileSystem.LastTransferStatistics.BytesSkipped = 0;
        destinationFileSystem.LastTransferStatistics.FilesTransferred = 0;
        destinationFileSystem.LastTransferStatistics.BytesTransferred = 0;
        destinationFileSystem.LastTransferStatistics.FilesSkipped = 0;
        destinationFileSystem.LastTransferStatistics.BytesSkipped = 0;

        FileSystem.PreprocessSourceDirectoryPath(ref sourceDirectoryPath, options);

        if (options == null)
          throw new ArgumentNullException("options");

	     // A move within the same file system uses renames instead of copies. A whole-directory
	     // rename is possible only when no filter other than a pure wildcard applies.
	     options.UseSameFileSystemDirectoryStructureOptimization = object.ReferenceEquals(sourceFileSystem, destinationFileSystem) && options.MoveFiles;
       NameSearchCondition ns;
       options.UseSameFileSystemDirectoryStructure = options.UseSameFileSystemDirectoryStructureOptimization && (options.SearchCondition == null || ((ns = options.SearchCondition as NameSearchCondition) != null && ns.CheckIfHasOnlyStarCharacter()));

        {
            DiskFileSystem dfsSrc = sourceFileSystem as DiskFileSystem;
            DiskFileSystem dfsDst = destinationFileSystem as DiskFileSystem;
            if (dfsSrc != null)
                sourceDirectoryPath = sourceDirectoryPath.Trim().Length == 0 ? dfsSrc.GetCurrentDirectory() : Path.GetFullPath(sourceDirectoryPath);
            if (dfsDst != null)
                destinationDirectoryPath = destinationDirectoryPath.Trim().Length == 0 ? dfsDst.GetCurrentDirectory() : Path.GetFullPath(destinationDirectoryPath);
        }

		bool sourceRemoteFileSystemConnectedHere = ConnectIfNeeded(sourceFileSystem, options.SrcConnectionParameters, options.SrcAuthenticationParameters);
		string oldSrcDir = null;
        if (sourceFileSystem.ChangeDirectoryBeforeFileOperation || sourceFileSystem.ChangeDirectoryBeforeListing)
            oldSrcDir = sourceFileSystem.GetCurrentDirectory();
        if (sourceDirectoryPath.Trim().Length == 0)
        {
            if (oldSrcDir == null)
                oldSrcDir = sourceFileSystem.GetCurrentDirectory();
            sourceDirectoryPath = oldSrcDir;
        }
        else if (!sourceFileSystem.IsPathRooted(sourceDirectoryPath))
        {
            if (oldSrcDir == null)
                oldSrcDir = sourceFileSystem.GetCurrentDirectory();
            sourceDirectoryPath = sourceFileSystem.CombinePath(oldSrcDir, sourceDirectoryPath);
        }

		bool destinationRemoteFileSystemConnectedHere = ConnectIfNeeded(destinationFileSystem, options.DestConnectionParameters, options.DestAuthenticationParameters);
		string oldDestDir = null;
        if (destinationFileSystem.ChangeDirectoryBeforeFileOperation || destinationFileSystem.ChangeDirectoryBeforeListing)
            oldDestDir = destinationFileSystem.GetCurrentDirectory();
        if (destinationDirectoryPath.Trim().Length == 0)
        {
            if (oldDestDir == null)
                oldDestDir = destinationFileSystem.GetCurrentDirectory();
            destinationDirectoryPath = oldDestDir;
        }
        else if (!destinationFileSystem.IsPathRooted(destinationDirectoryPath))
        {
            if (oldDestDir == null)
                oldDestDir = destinationFileSystem.GetCurrentDirectory();
            destinationDirectoryPath = destinationFileSystem.CombinePath(oldDestDir, destinationDirectoryPath);
        }

      AsynchronousFileTransferer transferer = new AsynchronousFileTransferer();
      transferer.VisitedDirectoryList = new List<AsynchronousDirectoryDeleter>();
      transferer.ThreadMaxCount = threads;
	  transferer.Options = options;

	  sourceFileSystem.BeginLoop();
	  destinationFileSystem.BeginLoop();
        bool success = false;
        try
        {
            // Names given as strings are resolved relative to the source directory. A missing
            // entry stops the transfer before anything is copied. Null or empty names leave null
            // slots, which are skipped below.
            if (sourceFilesToTransferString != null)
            {
                sourceFilesToTransferFileInfo = new IFileInfo[sourceFilesToTransferString.Length];
                for (int i = 0; i < sourceFilesToTransferString.Length; i++)
				{
                    string sf = sourceFilesToTransferString[i];
					if (!string.IsNullOrEmpty(sf))
                    {
                        if (!sourceFileSystem.IsPathRooted(sf))
                            sf = sourceFileSystem.CombinePath(sourceDirectoryPath, sf);
                        IFileInfo finfo = sourceFileSystem.GetFileInfo(sf);
                        if (finfo == null)
                            throw new FileOperationException( string.Format("File or directory '{0}' not found", sf), FileOperationExceptionStatus.FileOrDirectoryNotFound);
                        sourceFilesToTransferFileInfo[i] = finfo;
                    }
			    }
            }
            if (sourceFilesToTransferFileInfo != null && sourceFilesToTransferFileInfo.Length > 0)
            {
                // One trailing separator is removed so that the check below looks for the root
                // followed by a separator. For example, "/src/" becomes "/src", and "/src/x"
                // passes while "/srcx" fails.
                int l = sourceDirectoryPath.Length;
                if (l > 0)
                {
                    char ch = sourceDirectoryPath[l - 1];
                    if (ch == '/' || ch == '\\')
                        l--;
                }
                string s = sourceDirectoryPath.Substring(0, l);
                foreach (IFileInfo fif in sourceFilesToTransferFileInfo)
				{
                  if (fif != null)
                  {
                    if (destinationFileSystem.IsCancelling2() || sourceFileSystem.IsCancelling2())
                        throw new FileOperationException("The operation was cancelled.", FileOperationExceptionStatus.OperationCancelled);

                    if (sourceFileSystem.IsPathRooted(fif.FullName))
                    {
                        bool found = false;
                        foreach (char ch in sourceFileSystem.DirectorySeparators)
                        {
                            // The match ignores case. It requires every explicitly listed rooted
                            // item to sit under the source directory, because later paths are cut
                            // at that prefix length.
                            if (fif.FullName.IndexOf(s + ch, 0, StringComparison.InvariantCultureIgnoreCase) != -1)
                            {
                                found = true;
                                break;
                            }
                        }
                        if (!found)
                            throw new ArgumentException(string.Format("File or directory '{0}' is invalid, it must be under '{1}'", fif.FullName, sourceDirectoryPath), "sourceFilesToTransferFileInfo");
                    }

                    AsynchronousDirectoryDeleter ad = transferer.CreateDirectoryDeleter(fif, null, true);
                    if (fif.IsDirectory && options.BuildDirectoryTreeBeforeTransfer && !options.UseSameFileSystemDirectoryStructure)
                        FileSystem.BuildFileTransferBuild(sourceFileSystem, destinationFileSystem, ad, fif.FullName, transferer);
                  }
				}
			}
            else
                FileSystem.BuildFileTransferBuild(sourceFileSystem, destinationFileSystem, null, sourceDirectoryPath, transferer);

			FileSystemProgressEventArgs de = new FileSystemProgressEventArgs(null, TransferState.DirectoryStructureBuilt, 0, 0, sourceFileSystem, sourceDirectoryPath, null, destinationFileSystem, destinationDirectoryPath, null, null, 0, 0, 0, null);
			sourceFileSystem.OnProgress(de);
			if (!object.ReferenceEquals(destinationFileSystem, sourceFileSystem))
				destinationFileSystem.OnProgress(de);
			// A Skip on the built event returns before any transfer. The finally block still
			// restores directories and ends the loops.
			if (de.Skip)
				return null;

            // Totals are known only when the tree was built in advance. Otherwise they stay 0.
            if (options.BuildDirectoryTreeBeforeTransfer)
            {
              sourceFileSystem.LastTransferStatistics.TotalBytes = transferer.Length;
              sourceFileSystem.LastTransferStatistics.TotalFiles = transferer.Files;
              destinationFileSystem.LastTransferStatistics.TotalBytes = transferer.Length;
              destinationFileSystem.LastTransferStatistics.TotalFiles = transferer.Files;
            }
            else
            {
              sourceFileSystem.LastTransferStatistics.TotalBytes = 0;
              sourceFileSystem.LastTransferStatistics.TotalFiles = 0;
              destinationFileSystem.LastTransferStatistics.TotalBytes = 0;
              destinationFileSystem.LastTransferStatistics.TotalFiles = 0;
            }

			if (sourceFileSystem.ChangeDirectoryBeforeListing)
				sourceFileSystem.SetCurrentDirectory(sourceDirectoryPath);
			if (!object.ReferenceEquals(destinationFileSystem, sourceFileSystem) && destinationDirectoryPath.Length > 0 && !destinationFileSystem.DirectoryExists(destinationDirectoryPath))
				destinationFileSystem.CreateDirectory(destinationDirectoryPath);

			// Exactly one trailing separator is ensured on both roots, so the substring of an item
			// path after the root is a relative path.
			if (sourceDirectoryPath.Length > 0)
			{
				char ch = sourceDirectoryPath[sourceDirectoryPath.Length - 1];
				if (ch != '/' && ch != '\\')
					sourceDirectoryPath += sourceFileSystem.DirectorySeparators[0];
    	    }
			if (destinationDirectoryPath.Length > 0)
			{
				char ch = destinationDirectoryPath[destinationDirectoryPath.Length - 1];
				if (ch != '/' && ch != '\\')
					destinationDirectoryPath += destinationFileSystem.DirectorySeparators[0];
			}

    	    transferer.SourceDirectory = sourceDirectoryPath;
    	    transferer.DestinationDirectory = destinationDirectoryPath;
    	    // If the transfer connected a file system itself, it will also disconnect it, so there
    	    // is no directory to restore on it.
    	    transferer.OldSourceDirectory = sourceRemoteFileSystemConnectedHere ? null : oldSrcDir;
    	    transferer.OldDestinationDirectory = destinationRemoteFileSystemConnectedHere ? null : oldDestDir;
			transferer.EventTime = Environment.TickCount;

			// With zero threads the work runs inline on the caller's thread. Directories add
			// children to the list while it is being walked, and the count is read again on every
			// pass so those children are processed too.
			if (threads == 0)
            {
                AsynchronousTransfer at = new AsynchronousTransfer();
                at.ThreadID = -1;
                at.Transferer = transferer;
                at.currentSrcFileSystem = sourceFileSystem;
                at.currentDstFileSystem = destinationFileSystem;
                at.originalSrcFileSystem = sourceFileSystem;
                at.originalDstFileSystem = destinationFileSystem;

				for (int i = 0; i < transferer.VisitedDirectoryList.Count; i++)
				{
					if (destinationFileSystem.IsCancelling2() || sourceFileSystem.IsCancelling2())
						throw new FileOperationException("The operation was cancelled.", FileOperationExceptionStatus.OperationCancelled);
                    AsynchronousDirectoryDeleter ad = transferer.VisitedDirectoryList[i];
                    at.BuildFileTransferInternal(ad);
				}
				return null;
			}
			else
			{
				sourceFileSystem.threadState = ThreadState.Running;

                SourceDestinationFileSystemsPair[] processors = new SourceDestinationFileSystemsPair[threads];
                for (int i = 0; i < threads; i++)
                {
                    AsynchronousTransfer at = new AsynchronousTransfer();
                    at.ThreadID = i;
                    at.Transferer = transferer;
                    // The first worker uses the caller's instances. The others get clones with
                    // their own thread id and connection, and they always close those clones when
                    // finished.
                    if (i == 0)
                    {
                        at.currentSrcFileSystem = sourceFileSystem;
                        at.currentDstFileSystem = destinationFileSystem;
                        at.DisconnectSource = sourceRemoteFileSystemConnectedHere;
                        at.DisconnectDestination = destinationRemoteFileSystemConnectedHere;
                    }
                    else
                    {
                        FileSystem sfs = (FileSystem)sourceFileSystem.Clone();
						sfs.ThreadId = i;
                        FileSystem dfs = (FileSystem)destinationFileSystem.Clone();
						dfs.ThreadId = i;
                        at.currentSrcFileSystem = sfs;
                        at.currentDstFileSystem = dfs;
                        at.DisconnectSource = true;
                        at.DisconnectDestination = true;
                    }

                    at.originalSrcFileSystem = sourceFileSystem;
                    at.originalDstFileSystem = destinationFileSystem;
                    Thread t = new Thread(new ThreadStart(at.Start));
                    processors[i] = new SourceDestinationFileSystemsPair(at.currentSrcFileSystem, at.currentDstFileSystem);
                    t.Start();
                    // Once a thread has started, clean-up belongs to the last finishing thread.
                    // The finally block then does nothing.
                    success = true;
                }
		    	if (waitForThreads)
    				transferer.AllFinished.WaitOne();
                return processors;
			}
		}
		finally
		{
		  // This runs only when no worker thread took over: on errors, after a Skip, and after an
		  // inline run. It restores directories, closes connections opened here, ends the loops
		  // and sets the final statistics.
		  if (!success)
		  {
		    if (!sourceRemoteFileSystemConnectedHere)
		    {
		      if (sourceFileSystem.ChangeDirectoryBeforeFileOperation || sourceFileSystem.ChangeDirectoryBeforeListing)
		      {
		        try { sourceFileSystem.SetCurrentDirectory(oldSrcDir); }
		        catch { }
		      }
		    }
		    IRemoteFileSystem rfs = sourceFileSystem as IRemoteFileSystem;
		    if (sourceRemoteFileSystemConnectedHere && rfs.IsConnected)
		      rfs.Disconnect();
		    sourceFileSystem.EndLoop();

		    if (!object.ReferenceEquals(destinationFileSystem, sourceFileSystem))
		    {
		      if (!destinationRemoteFileSystemConnectedHere)
		      {
	            if (destinationFileSystem.ChangeDirectoryBeforeFileOperation || destinationFileSystem.ChangeDirectoryBeforeListing)
		        {
		  	      try { destinationFileSystem.SetCurrentDirectory(oldDestDir); }
		  	      catch { }
		        }
		      }
		      IRemoteFileSystem rfs2 = destinationFileSystem as IRemoteFileSystem;
		      if (destinationRemoteFileSystemConnectedHere && rfs2.IsConnected)
		        rfs2.Disconnect();
		      destinationFileSystem.EndLoop();
		    }
		    int elapsed = Environment.TickCount - transferer.EventTime;
		    sourceFileSystem.LastTransferStatistics.ElapsedTime = destinationFileSystem.LastTransferStatistics.ElapsedTime = elapsed;
		    sourceFileSystem.LastTransferStatistics.BytesPerSecond = destinationFileSystem.LastTransferStatistics.BytesPerSecond = (elapsed > 0) ? (int)(sourceFileSystem.LastTransferStatistics.BytesTransferred * 1000 / elapsed) : 0;
          }
        }
    }
	}
}
