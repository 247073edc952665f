using System;

namespace Quatezo.IO
{
	/// <summary>
	/// The exception thrown by the file system layer.
	/// </summary>
	[Serializable]
	public class FileOperationException : Exception
	{
		private readonly FileOperationExceptionStatus status;

		/// <summary>
		/// Initializes a new instance with a message and a status.
		/// </summary>
		public FileOperationException(string message, FileOperationExceptionStatus status)
			: base(message)
		{
			this.status = status;
		}

		/// <summary>
		/// Initializes a new instance with a message, the exception that caused it and a status.
		/// </summary>
		public FileOperationException(string message, Exception innerException, FileOperationExceptionStatus status)
			: base(message, innerException)
		{
			this.status = status;
		}

		/// <summary>
		/// Gets the status of the failed operation.
		/// </summary>
		public FileOperationExceptionStatus Status
		{
			get { return status; }
		}
	}
}
