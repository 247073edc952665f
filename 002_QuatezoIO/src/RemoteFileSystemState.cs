namespace Quatezo.IO
{
	/// <summary>
	/// State of the connection of a remote file system.
	/// </summary>
	public enum RemoteFileSystemState
	{
		Disconnected,
		Connecting,
		Ready,
		Sending,
		Reading,
		Processing,
		Transfering,
		MultiTasking,
		Disposed
	}
}
