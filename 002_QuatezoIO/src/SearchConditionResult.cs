namespace Quatezo.IO
{
	/// <summary>
	/// Result of a search condition for one entry.
	/// </summary>
	public enum SearchConditionResult
	{
		Yes,
		No,
		OutOfScope
	}
}
