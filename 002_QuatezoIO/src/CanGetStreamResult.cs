namespace Quatezo.IO
{
	/// <summary>
	/// Tells whether a file system can give a stream for a file transfer.
	/// </summary>
	public enum CanGetStreamResult
	{
		No,
		Yes,
		TargetFirst
	}
}
