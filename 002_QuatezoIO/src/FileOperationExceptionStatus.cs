namespace Quatezo.IO
{
	/// <summary>
	/// Status of a <see cref="FileOperationException"/>.
	/// </summary>
	public enum FileOperationExceptionStatus
	{
		OperationCancelled,
		AsyncCallError,
		RecursiveLinkDetected,
		LinkDetected,
		LinkNotFound,
		CannotCreateDirectory,
		FileAlreadyExists,
		TransferFailed,
		InvalidOperation,
		FileOrDirectoryNotFound,
		NotSupported
	}
}
