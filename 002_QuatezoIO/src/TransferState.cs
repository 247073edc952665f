/*
 * Names the phases that progress events report; an upload that asks for stream events reports
 * SourceStreamPreparing before it and SourceStreamCompleted after it.
 */
namespace Quatezo.IO
{
	/// <summary>
	/// Phase of an operation reported by progress events.
	/// </summary>
	public enum TransferState
	{
		None,
		Querying,
		PromptUser,
		GetStream,
		PutStream,
		/// <summary>
		/// Uploads raise this after each buffer is written, carrying the bytes sent so far.
		/// </summary>
		Sending,
		Receiving,
		SendingComplete,
		StartingFile,
		SourceStreamPreparing,
		SourceStreamCompleted,
		FileTransferred,
		FileDownloaded,
		FileUploaded,
		Downloading,
		Uploading,
		Comparing,
		FileCompared,
		StartComparingFile,
		StartDownloadFile,
		StartUploadFile,
		StartMovingItem,
		ItemMoved,
		DeletingFile,
		DeletingDirectory,
		BuildingDirectoryStructure,
		DirectoryStructureBuilt
	}
}
