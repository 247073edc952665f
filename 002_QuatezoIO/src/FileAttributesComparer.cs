namespace Quatezo.IO
{
	/// <summary>
	/// Compares two files by attributes.
	/// </summary>
	public class FileAttributesComparer : FileComparer
	{
		/// <summary>Compares the attributes of two files.</summary>
		public override FileComparisonResult Compare(IFileInfo x, IFileInfo y)
		{
			return x.Attributes == y.Attributes ? FileComparisonResult.Equal : FileComparisonResult.NotEqual;
		}
	}
}
