using System;
using System.IO;

namespace Quatezo.IO
{
	/// <summary>
	/// One file, directory or link entry of a file system.
	/// </summary>
	public interface IFileInfo
	{
		/// <summary>Gets the name of the entry, without its directory.</summary>
		string Name { get; }

		/// <summary>Gets the full path of the entry.</summary>
		string FullName { get; }

		/// <summary>Gets the size of the entry in bytes.</summary>
		long Length { get; }

		/// <summary>Gets a value indicating whether the entry is a file.</summary>
		bool IsFile { get; }

		/// <summary>Gets a value indicating whether the entry is a directory.</summary>
		bool IsDirectory { get; }

		/// <summary>Gets a value indicating whether the entry is a symbolic link.</summary>
		bool IsSymlink { get; }

		/// <summary>Gets the time of the last write.</summary>
		DateTime LastWriteTime { get; }

		/// <summary>Gets the time of the last access.</summary>
		DateTime LastAccessTime { get; }

		/// <summary>Gets the creation time.</summary>
		DateTime CreationTime { get; }

		/// <summary>Gets the attributes of the entry.</summary>
		FileAttributes Attributes { get; }

		/// <summary>Gets a value indicating whether the entry is an item of an archive.</summary>
		bool IsArchiveItem { get; }

		/// <summary>Gets the file system the entry belongs to.</summary>
		FileSystem FileSystem { get; }

		/// <summary>Changes the full path (and the name) of the entry.</summary>
		void UpdateFullName(string newFullName);

		/// <summary>Returns true when the entry matches the search condition; a null condition matches every entry.</summary>
		bool Matches(SearchCondition searchCondition);
	}
}
