using System.IO;

namespace Quatezo.IO
{
	/// <summary>
	/// Compares two files byte by byte, reading them through their file systems. With the
	/// resumability check, a first file (the destination) that holds the start of the second (the
	/// source) gives <see cref="FileComparisonResult.Resumable"/>.
	/// </summary>
	public class FileContentComparer : FileComparer
	{
		private readonly bool checkResumability;

		/// <summary>Initializes a comparer without the resumability check.</summary>
		public FileContentComparer() : this(false)
		{
		}

		/// <summary>Initializes a comparer.</summary>
		/// <param name="checkResumability">true to report a first file that is a prefix of the second as resumable.</param>
		public FileContentComparer(bool checkResumability)
		{
			this.checkResumability = checkResumability;
		}

		/// <summary>Compares the contents of two files.</summary>
		public override FileComparisonResult Compare(IFileInfo x, IFileInfo y)
		{
			if (x.Length > y.Length || (x.Length < y.Length && !checkResumability))
				return FileComparisonResult.NotEqual;

			byte[] a = ReadAll(x);
			byte[] b = ReadAll(y);
			int common = a.Length < b.Length ? a.Length : b.Length;
			for (int i = 0; i < common; i++)
			{
				if (a[i] != b[i])
					return FileComparisonResult.NotEqual;
			}
			if (a.Length == b.Length)
				return FileComparisonResult.Equal;
			return checkResumability && a.Length < b.Length ? FileComparisonResult.Resumable : FileComparisonResult.NotEqual;
		}

		private static byte[] ReadAll(IFileInfo file)
		{
			using (MemoryStream ms = new MemoryStream())
			{
				file.FileSystem.TransferDataFromFileToStream(file, null, null, ms, true, 0);
				return ms.ToArray();
			}
		}
	}
}
