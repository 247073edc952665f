namespace Quatezo.IO
{
	/// <summary>
	/// Combines comparers: equal only when every comparer says equal. Any NotEqual wins over
	/// Resumable.
	/// </summary>
	public class AndFileComparer : FileComparer
	{
		private readonly FileComparer[] comparers;

		/// <summary>Initializes a comparer over the given comparers.</summary>
		public AndFileComparer(FileComparer[] comparers)
		{
			this.comparers = comparers;
		}

		/// <summary>Compares two files with every comparer.</summary>
		public override FileComparisonResult Compare(IFileInfo x, IFileInfo y)
		{
			FileComparisonResult ret = FileComparisonResult.Equal;
			foreach (FileComparer comparer in comparers)
			{
				FileComparisonResult r = comparer.Compare(x, y);
				if (r == FileComparisonResult.NotEqual)
					return r;
				if (r == FileComparisonResult.Resumable)
					ret = r;
			}
			return ret;
		}
	}
}
