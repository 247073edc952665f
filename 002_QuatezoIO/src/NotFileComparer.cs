namespace Quatezo.IO
{
	/// <summary>
	/// Inverts a comparer: equal files give NotEqual, different ones Equal.
	/// </summary>
	public class NotFileComparer : FileComparer
	{
		private readonly FileComparer comparer;

		/// <summary>Initializes a comparer that inverts the given one.</summary>
		public NotFileComparer(FileComparer comparer)
		{
			this.comparer = comparer;
		}

		/// <summary>Compares two files and inverts the result.</summary>
		public override FileComparisonResult Compare(IFileInfo x, IFileInfo y)
		{
			return comparer.Compare(x, y) == FileComparisonResult.Equal ? FileComparisonResult.NotEqual : FileComparisonResult.Equal;
		}
	}
}
