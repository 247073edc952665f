namespace Quatezo.IO
{
	/// <summary>
	/// Combines comparers: equal when any comparer says equal; otherwise Resumable when any says
	/// so.
	/// </summary>
	public class OrFileComparer : FileComparer
	{
		private readonly FileComparer[] comparers;

		/// <summary>Initializes a comparer over the given comparers.</summary>
		public OrFileComparer(FileComparer[] comparers)
		{
			this.comparers = comparers;
		}

		/// <summary>Compares two files until one comparer says equal.</summary>
		public override FileComparisonResult Compare(IFileInfo x, IFileInfo y)
		{
			FileComparisonResult ret = FileComparisonResult.NotEqual;
			foreach (FileComparer comparer in comparers)
			{
				FileComparisonResult r = comparer.Compare(x, y);
				if (r == FileComparisonResult.Equal)
					return r;
				if (r == FileComparisonResult.Resumable)
					ret = r;
			}
			return ret;
		}
	}
}
