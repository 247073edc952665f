namespace Quatezo.IO
{
	/// <summary>
	/// Handles the event that passes a <see cref="RemoteFileSystemStateChangedEventArgs"/>.
	/// </summary>
	public delegate void RemoteFileSystemStateChangedEventHandler(object sender, RemoteFileSystemStateChangedEventArgs e);

	/// <summary>
	/// Handles the event that passes a <see cref="FileSystemProgressEventArgs"/>.
	/// </summary>
	public delegate void FileSystemProgressEventHandler(object sender, FileSystemProgressEventArgs e);

	/// <summary>
	/// Handles the event that passes a <see cref="TransferConfirmEventArgs"/>.
	/// </summary>
	public delegate void TransferConfirmEventHandler(object sender, TransferConfirmEventArgs e);

	/// <summary>
	/// Handles the event that passes a <see cref="ThreadsCompletedEventArgs"/>.
	/// </summary>
	public delegate void ThreadsCompletedEventHandler(object sender, ThreadsCompletedEventArgs e);

	/// <summary>
	/// Handles the event that passes a <see cref="ThreadCompletedEventArgs"/>.
	/// </summary>
	public delegate void ThreadCompletedEventHandler(object sender, ThreadCompletedEventArgs e);

	/// <summary>
	/// Handles the event that passes a <see cref="SyncSkippedChangeEventArgs"/>.
	/// </summary>
	public delegate void SyncSkippedChangeEventHandler(object sender, SyncSkippedChangeEventArgs e);

	/// <summary>
	/// Handles the event that passes a <see cref="SyncApplyingChangeEventArgs"/>.
	/// </summary>
	public delegate void SyncApplyingChangeEventHandler(object sender, SyncApplyingChangeEventArgs e);

	/// <summary>
	/// Handles the event that passes a <see cref="SyncAppliedChangeEventArgs"/>.
	/// </summary>
	public delegate void SyncAppliedChangeEventHandler(object sender, SyncAppliedChangeEventArgs e);

}
