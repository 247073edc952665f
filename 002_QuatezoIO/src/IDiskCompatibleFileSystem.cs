using System.IO;

namespace Quatezo.IO
{
	/// <summary>
	/// A file system with local-disk semantics (file attributes such as read-only).
	/// </summary>
	public interface IDiskCompatibleFileSystem
	{
		/// <summary>Sets the attributes of the specified file.</summary>
		void SetFileAttributes(IFileInfo file, FileAttributes attributes);
	}
}
