using System;

namespace Quatezo.IO
{
	/// <summary>
	/// Compares two files by name.
	/// </summary>
	public class FileNameComparer : FileComparer
	{
		private readonly bool ignoreCase;

		/// <summary>Initializes a comparer that ignores case.</summary>
		public FileNameComparer() : this(true)
		{
		}

		/// <summary>Initializes a comparer.</summary>
		/// <param name="ignoreCase">true to ignore case; false to compare case sensitive.</param>
		public FileNameComparer(bool ignoreCase)
		{
			this.ignoreCase = ignoreCase;
		}

		/// <summary>Compares the names of two files.</summary>
		public override FileComparisonResult Compare(IFileInfo x, IFileInfo y)
		{
			return string.Equals(x.Name, y.Name, ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal)
				? FileComparisonResult.Equal : FileComparisonResult.NotEqual;
		}
	}
}
