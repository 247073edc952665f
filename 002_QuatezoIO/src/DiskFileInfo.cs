/*
 * Holds a disk entry's name, attributes, length and three times, read either from a FileSystemInfo
 * or from values a caller supplies. After construction, only the full name and the name can
 * change, through UpdateFullName. Whether the entry is a file or a directory is worked out from
 * the Directory attribute, and a link counts as neither.
 */
using System;
using System.IO;

namespace Quatezo.IO
{
	/// <summary>
	/// A file, directory or link on the local disk, as read when the object was made.
	/// </summary>
	public class DiskFileInfo : IFileInfo
	{
		private readonly DiskFileSystem fileSystem;
		/// <summary>
		/// These two are not readonly because UpdateFullName replaces both; keep them in step
		/// whenever one is changed.
		/// </summary>
		private string fullName;
		private string name;
		private readonly long length;
		private readonly FileAttributes attributes;
		private readonly bool isSymlink;
		private readonly DateTime lastWriteTime;
		private readonly DateTime lastAccessTime;
		private readonly DateTime creationTime;

		/// <summary>
		/// The full name is passed apart from info so that, as GetFileInfo does, a resolved link
		/// can carry its target's data under the link's own path.
		/// </summary>
		internal DiskFileInfo(DiskFileSystem fileSystem, FileSystemInfo info, string fullName)
		{
			this.fileSystem = fileSystem;
			this.fullName = fullName;
			this.name = Path.GetFileName(fullName);
			attributes = info.Attributes;
			// A non-null LinkTarget marks the entry as a link.
			isSymlink = info.LinkTarget != null;
			FileInfo file = info as FileInfo;
			// Only a FileInfo that is not a link gives a byte count; directories and links get 0.
			length = file != null && !isSymlink ? file.Length : 0;
			lastWriteTime = info.LastWriteTime;
			lastAccessTime = info.LastAccessTime;
			creationTime = info.CreationTime;
		}

		internal DiskFileInfo(DiskFileSystem fileSystem, string fullName, FileAttributes attributes, long length, DateTime lastWriteTime)
		{
			this.fileSystem = fileSystem;
			this.fullName = fullName;
			this.name = Path.GetFileName(fullName);
			this.attributes = attributes;
			this.length = length;
			// This constructor has no separate access or creation time, so all three times take
			// the last write time.
			this.lastWriteTime = lastAccessTime = creationTime = lastWriteTime;
		}

		/// <inheritdoc/>
		public string Name
		{
			get { return name; }
		}

		/// <inheritdoc/>
		public string FullName
		{
			get { return fullName; }
		}

		/// <inheritdoc/>
		public long Length
		{
			get { return length; }
		}

		/// <inheritdoc/>
		public bool IsFile
		{
			// A link is excluded here and in IsDirectory, so both are false for a link even when
			// the Directory attribute is set.
			get { return !isSymlink && (attributes & FileAttributes.Directory) == 0; }
		}

		/// <inheritdoc/>
		public bool IsDirectory
		{
			get { return !isSymlink && (attributes & FileAttributes.Directory) != 0; }
		}

		/// <inheritdoc/>
		public bool IsSymlink
		{
			get { return isSymlink; }
		}

		/// <inheritdoc/>
		public DateTime LastWriteTime
		{
			get { return lastWriteTime; }
		}

		/// <inheritdoc/>
		public DateTime LastAccessTime
		{
			get { return lastAccessTime; }
		}

		/// <inheritdoc/>
		public DateTime CreationTime
		{
			get { return creationTime; }
		}

		/// <inheritdoc/>
		public FileAttributes Attributes
		{
			get { return attributes; }
		}

		/// <summary>Always false: the disk has no archive items.</summary>
		public bool IsArchiveItem
		{
			get { return false; }
		}

		/// <inheritdoc/>
		public FileSystem FileSystem
		{
			get { return fileSystem; }
		}

		/// <inheritdoc/>
		public void UpdateFullName(string newFullName)
		{
			fullName = newFullName;
			name = Path.GetFileName(newFullName);
		}

		/// <inheritdoc/>
		public bool Matches(SearchCondition searchCondition)
		{
			// A null condition matches every entry.
			return searchCondition == null || searchCondition.Matches(this);
		}

		/// <summary>Returns the name.</summary>
		public override string ToString()
		{
			return name;
		}
	}
}
