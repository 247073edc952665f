using System.Collections;

namespace Quatezo.IO
{
	/// <summary>
	/// Result of a directory listing; enumerates <see cref="IFileInfo"/> objects.
	/// </summary>
	public interface IFileInfoCollection : IEnumerable
	{
		/// <summary>Gets the number of entries in the collection.</summary>
		int Count { get; }

		/// <summary>Gets the number of entries listed before the search condition filtered them.</summary>
		int UnfilteredCount { get; }
	}
}
