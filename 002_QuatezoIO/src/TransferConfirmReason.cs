namespace Quatezo.IO
{
	/// <summary>
	/// Reason a TransferConfirm event is raised.
	/// </summary>
	public enum TransferConfirmReason
	{
		FileAlreadyExists,
		FileTransferFailed,
		CannotCreateDirectory,
		SymlinkDetected,
		LinkNotFound
	}
}
