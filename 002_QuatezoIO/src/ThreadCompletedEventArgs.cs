using System;

namespace Quatezo.IO
{
	// Used to signal form about the completition of the attached
	// FileSystem SyncDirectories.
	public class ThreadCompletedEventArgs : EventArgs
	{
	    readonly Exception lastException;
		readonly IFileSystem fileSystem;

		/// <summary>
		/// Both values are stored as given, without any null check. Only this assembly can create
		/// instances.
		/// </summary>
		internal ThreadCompletedEventArgs(IFileSystem fileSystem, Exception lastException)
		{
            this.fileSystem = fileSystem;
			this.lastException = lastException;
		}

		public IFileSystem FileSystem
		{
			get { return fileSystem; }
		}

		public Exception LastException
		{
			get { return lastException; }
		}
	}
}
