namespace Quatezo.IO
{
	/// <summary>
	/// Result of a file comparison. Unknown (the default) means no comparison has been made yet.
	/// </summary>
	public enum FileComparisonResult
	{
		Unknown,
		Equal,
		NotEqual,
		Resumable
	}
}
