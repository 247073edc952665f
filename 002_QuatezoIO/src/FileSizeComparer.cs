namespace Quatezo.IO
{
	/// <summary>
	/// Compares two files by size. With the resumability check, a first file (the destination)
	/// shorter than the second (the source) gives <see cref="FileComparisonResult.Resumable"/>.
	/// </summary>
	public class FileSizeComparer : FileComparer
	{
		private readonly bool checkResumability;

		/// <summary>Initializes a comparer without the resumability check.</summary>
		public FileSizeComparer() : this(false)
		{
		}

		/// <summary>Initializes a comparer.</summary>
		/// <param name="checkResumability">true to report a shorter first file as resumable.</param>
		public FileSizeComparer(bool checkResumability)
		{
			this.checkResumability = checkResumability;
		}

		/// <summary>Compares the sizes of two files.</summary>
		public override FileComparisonResult Compare(IFileInfo x, IFileInfo y)
		{
			if (x.Length == y.Length)
				return FileComparisonResult.Equal;
			if (checkResumability && x.Length < y.Length)
				return FileComparisonResult.Resumable;
			return FileComparisonResult.NotEqual;
		}
	}
}
