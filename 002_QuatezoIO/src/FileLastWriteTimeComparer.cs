namespace Quatezo.IO
{
	/// <summary>
	/// Compares two files by last write time.
	/// </summary>
	public class FileLastWriteTimeComparer : FileComparer
	{
		/// <summary>Compares the last write times of two files.</summary>
		public override FileComparisonResult Compare(IFileInfo x, IFileInfo y)
		{
			return x.LastWriteTime == y.LastWriteTime ? FileComparisonResult.Equal : FileComparisonResult.NotEqual;
		}
	}
}
