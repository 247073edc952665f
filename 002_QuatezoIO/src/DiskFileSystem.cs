using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;

namespace Quatezo.IO
{
	/// <summary>
	/// The local disk as a <see cref="FileSystem"/>. Each instance keeps its own current directory,
	/// which is the process's until it is set; relative paths are resolved against it.
	/// </summary>
	[ToolboxItem(false)]
	public class DiskFileSystem : FileSystem, IDiskCompatibleFileSystem
	{
		private const int BufferSize = 65536;

		private static readonly DiskFileSystem defaultFileSystem = new DiskFileSystem();

		private bool changeDirectoryBeforeListing;
		private bool changeDirectoryBeforeFileOperation;
		private string currentDirectory;

		/// <summary>
		/// Gets the shared instance used by the local-path overloads of the remote file systems.
		/// </summary>
		public static DiskFileSystem Default
		{
			get { return defaultFileSystem; }
		}

		private string GetFullPath(string path)
		{
			if (string.IsNullOrEmpty(path))
				return GetCurrentDirectory();
			return Path.GetFullPath(path, GetCurrentDirectory());
		}

		#region Properties

		/// <summary>Disk links can be resolved.</summary>
		public override FileSystemFeatures FileSystemFeatures
		{
			get { return FileSystemFeatures.ResolveSymlink; }
		}

		/// <inheritdoc/>
		public override bool ChangeDirectoryBeforeListing
		{
			get { return changeDirectoryBeforeListing; }
			set { changeDirectoryBeforeListing = value; }
		}

		/// <inheritdoc/>
		public override bool ChangeDirectoryBeforeFileOperation
		{
			get { return changeDirectoryBeforeFileOperation; }
			set { changeDirectoryBeforeFileOperation = value; }
		}

		/// <inheritdoc/>
		public override char[] DirectorySeparators
		{
			get { return new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar }; }
		}

		/// <inheritdoc/>
		public override char[] InvalidPathChars
		{
			get { return Path.GetInvalidPathChars(); }
		}

		/// <inheritdoc/>
		public override CanGetStreamResult CanGetStreamForWriting
		{
			get { return CanGetStreamResult.Yes; }
		}

		/// <inheritdoc/>
		public override CanGetStreamResult CanGetStreamForReading
		{
			get { return CanGetStreamResult.Yes; }
		}

		#endregion

		/// <inheritdoc/>
		protected override Exception ProcessException(Exception x)
		{
			return x;
		}

		#region Paths

		/// <inheritdoc/>
		public override string GetCurrentDirectory()
		{
			return currentDirectory ?? Directory.GetCurrentDirectory();
		}

		/// <inheritdoc/>
		public override void SetCurrentDirectory(string path)
		{
			FileSystemPath.ValidateLocalPath(path, "path");
			string full = GetFullPath(path);
			if (!Directory.Exists(full))
				throw new DirectoryNotFoundException(full);
			currentDirectory = full;
		}

		/// <inheritdoc/>
		public override string NormalizePath(string path)
		{
			return FileSystemPath.NormalizePath(path, Path.DirectorySeparatorChar);
		}

		/// <inheritdoc/>
		public override void ValidatePath(string path, string paramName)
		{
			FileSystemPath.ValidateLocalPath(path, paramName);
		}

		/// <inheritdoc/>
		public override void ValidatePathCanBeEmpty(string path, string paramName)
		{
			FileSystemPath.ValidateLocalPathCanBeEmpty(path, paramName);
		}

		/// <inheritdoc/>
		public override string CombinePath(string path1, string path2)
		{
			return Path.Combine(path1, path2);
		}

		/// <inheritdoc/>
		public override string GetDirectoryName(string path)
		{
			return Path.GetDirectoryName(path) ?? string.Empty;
		}

		/// <inheritdoc/>
		public override string GetFileName(string path)
		{
			return Path.GetFileName(path);
		}

		/// <inheritdoc/>
		public override bool IsPathRooted(string path)
		{
			return Path.IsPathRooted(path);
		}

		#endregion

		#region Entries

		/// <inheritdoc/>
		public override IFileInfo CreateFileInfo(string path, FileAttributes attrs, long size, DateTime lastWriteTime)
		{
			return new DiskFileInfo(this, GetFullPath(path), attrs, size, lastWriteTime);
		}

		/// <summary>
		/// Returns the information of a file or directory, or null when nothing exists at the path.
		/// A link is resolved to its final target, keeping the link's path.
		/// </summary>
		public override IFileInfo GetFileInfo(string path)
		{
			ValidatePath(path, "path");
			string full = Path.TrimEndingDirectorySeparator(GetFullPath(path));
			FileSystemInfo info;
			if (Directory.Exists(full))
				info = new DirectoryInfo(full);
			else
			{
				info = new FileInfo(full);
				if (!info.Exists && info.LinkTarget == null)
					return null;
			}
			if (info.LinkTarget != null)
			{
				FileSystemInfo target = info.ResolveLinkTarget(true);
				if (target == null || !target.Exists)
					throw new FileNotFoundException(string.Format(StringsNoLoc.LinkNotFound, full), full);
				return new DiskFileInfo(this, target, full);
			}
			return new DiskFileInfo(this, info, info.FullName);
		}

		/// <inheritdoc/>
		public override bool DirectoryExists(string directoryPath)
		{
			ValidatePath(directoryPath, "directoryPath");
			return Directory.Exists(GetFullPath(directoryPath));
		}

		/// <inheritdoc/>
		public override bool FileExists(string filePath)
		{
			ValidatePath(filePath, "filePath");
			return File.Exists(GetFullPath(filePath));
		}

		/// <inheritdoc/>
		public override void CreateDirectory(string path)
		{
			ValidatePath(path, "path");
			Directory.CreateDirectory(GetFullPath(path));
		}

		/// <inheritdoc/>
		public override void DeleteDirectory(string path)
		{
			ValidatePath(path, "path");
			Directory.Delete(GetFullPath(path), false);
		}

		/// <inheritdoc/>
		public override void DeleteFile(string path)
		{
			ValidatePath(path, "path");
			File.Delete(GetFullPath(path));
		}

		/// <inheritdoc/>
		public override void Rename(string path, string newPath)
		{
			ValidatePath(path, "path");
			ValidatePath(newPath, "newPath");
			string full = GetFullPath(path);
			if (Directory.Exists(full))
				Directory.Move(full, GetFullPath(newPath));
			else
				File.Move(full, GetFullPath(newPath));
		}

		/// <inheritdoc/>
		public override void SetLastWriteTime(string path, DateTime lastWriteTime)
		{
			ValidatePath(path, "path");
			string full = GetFullPath(path);
			if (Directory.Exists(full))
				Directory.SetLastWriteTime(full, lastWriteTime);
			else
				File.SetLastWriteTime(full, lastWriteTime);
		}

		/// <inheritdoc/>
		public override DateTime GetLastWriteTime(string path)
		{
			ValidatePath(path, "path");
			string full = GetFullPath(path);
			if (Directory.Exists(full))
				return Directory.GetLastWriteTime(full);
			FileInfo info = new FileInfo(full);
			if (!info.Exists)
				throw new FileNotFoundException(string.Format(StringsNoLoc.FileOrDirectoryNotFound, full), full);
			return info.LastWriteTime;
		}

		/// <inheritdoc/>
		public override long GetFileLength(string filePath)
		{
			ValidatePath(filePath, "filePath");
			return new FileInfo(GetFullPath(filePath)).Length;
		}

		/// <inheritdoc/>
		public void SetFileAttributes(IFileInfo file, FileAttributes attributes)
		{
			File.SetAttributes(GetFullPath(file.FullName), attributes);
		}

		#endregion

		#region Listing

		/// <inheritdoc/>
		public override IFileInfoCollection ListDirectory()
		{
			return ListDirectory(null, null, false);
		}

		/// <inheritdoc/>
		public override IFileInfoCollection ListDirectory(SearchCondition searchCondition)
		{
			return ListDirectory(null, searchCondition, false);
		}

		/// <inheritdoc/>
		public override IFileInfoCollection ListDirectory(SearchCondition searchCondition, bool alwaysIncludeDirectories)
		{
			return ListDirectory(null, searchCondition, alwaysIncludeDirectories);
		}

		/// <inheritdoc/>
		public override IFileInfoCollection ListDirectory(string path)
		{
			return ListDirectory(path, null, false);
		}

		/// <inheritdoc/>
		public override IFileInfoCollection ListDirectory(string path, SearchCondition searchCondition)
		{
			return ListDirectory(path, searchCondition, false);
		}

		/// <summary>
		/// Lists the entries of a directory (in ordinal name order) that match the search condition.
		/// </summary>
		/// <param name="path">The directory; null or empty for the current directory.</param>
		/// <param name="searchCondition">The condition to match or null to match every entry.</param>
		/// <param name="alwaysIncludeDirectories">true to keep directories that do not match.</param>
		public override IFileInfoCollection ListDirectory(string path, SearchCondition searchCondition, bool alwaysIncludeDirectories)
		{
			if (path != null)
				ValidatePathCanBeEmpty(path, "path");
			DirectoryInfo dir = new DirectoryInfo(GetFullPath(path));
			List<FileSystemInfo> entries = new List<FileSystemInfo>(dir.EnumerateFileSystemInfos());
			entries.Sort((a, b) => string.CompareOrdinal(a.Name, b.Name));

			DiskFileInfoCollection files = new DiskFileInfoCollection(entries.Count);
			foreach (FileSystemInfo entry in entries)
			{
				DiskFileInfo file = new DiskFileInfo(this, entry, entry.FullName);
				if (file.Matches(searchCondition) || (alwaysIncludeDirectories && file.IsDirectory))
					files.Add(file);
			}
			return files;
		}

		/// <inheritdoc/>
		public override string[] ListName()
		{
			return ListName(null);
		}

		/// <summary>
		/// Returns the names of the entries of a directory.
		/// </summary>
		public override string[] ListName(string path)
		{
			List<string> names = new List<string>();
			foreach (IFileInfo file in ListDirectory(path))
				names.Add(file.Name);
			return names.ToArray();
		}

		/// <inheritdoc/>
		public override string[] ListRawName()
		{
			return ListName(null);
		}

		/// <summary>
		/// Returns the names of the entries of a directory; on disk the same as <see cref="ListName(string)"/>.
		/// </summary>
		public override string[] ListRawName(string path)
		{
			return ListName(path);
		}

		#endregion

		#region Data transfer

		/// <summary>
		/// Opens the file for reading at the given offset.
		/// </summary>
		public override Stream GetStreamForReading(string filePath, long offset)
		{
			FileStream stream = new FileStream(GetFullPath(filePath), FileMode.Open, FileAccess.Read, FileShare.Read);
			if (offset > 0)
				stream.Seek(offset, SeekOrigin.Begin);
			return stream;
		}

		/// <summary>
		/// Opens the file for writing at the given offset; offset 0 creates or truncates the file,
		/// a larger offset keeps the bytes before it and drops the rest.
		/// </summary>
		public override Stream GetStreamForWriting(string filePath, long offset)
		{
			if (offset <= 0)
				return new FileStream(GetFullPath(filePath), FileMode.Create, FileAccess.Write, FileShare.None);
			FileStream stream = new FileStream(GetFullPath(filePath), FileMode.OpenOrCreate, FileAccess.Write, FileShare.None);
			stream.SetLength(offset);
			stream.Seek(offset, SeekOrigin.Begin);
			return stream;
		}

		/// <summary>
		/// Writes the data of a stream (read from its current position) into a file.
		/// </summary>
		/// <returns>Number of bytes written.</returns>
		public override long TransferDataFromStreamToFile(IFileSystem sourceFileSystem, IFileInfo sourceFile, Stream source, long sourceOffset, IFileInfo destinationFile, long destinationOffset, long length)
		{
			using (Stream destination = GetStreamForWriting(destinationFile.FullName, destinationOffset))
			{
				return CopyData(source, destination, length, TransferState.Uploading, sourceFileSystem as FileSystem, sourceFile, this, destinationFile, sourceOffset, destinationOffset);
			}
		}

		/// <inheritdoc/>
		public override long TransferDataFromStreamToFile(IFileSystem sourceFileSystem, IFileInfo sourceFile, Stream source, IFileInfo destinationFile)
		{
			return TransferDataFromStreamToFile(sourceFileSystem, sourceFile, source, 0, destinationFile, 0, -1);
		}

		/// <summary>
		/// Writes the data of a file, from the offset, into a stream.
		/// </summary>
		/// <param name="length">Number of bytes to copy, or a negative value to copy up to the end.</param>
		/// <returns>Number of bytes written.</returns>
		public override long TransferDataFromFileToStream(IFileInfo sourceFile, long sourceOffset, IFileSystem destinationFileSystem, IFileInfo destinationFile, Stream destinationStream, long length)
		{
			using (Stream source = GetStreamForReading(sourceFile.FullName, sourceOffset))
			{
				return CopyData(source, destinationStream, length, TransferState.Downloading, this, sourceFile, destinationFileSystem as FileSystem, destinationFile, sourceOffset, 0);
			}
		}

		/// <inheritdoc/>
		protected internal override long TransferDataFromFileToStream(IFileInfo sourceFile, IFileSystem destinationFileSystem, IFileInfo destFile, Stream destinationStream, bool forComparison, long offset)
		{
			using (Stream source = GetStreamForReading(sourceFile.FullName, offset))
			{
				return CopyData(source, destinationStream, -1, forComparison ? TransferState.Comparing : TransferState.Downloading, this, sourceFile, destinationFileSystem as FileSystem, destFile, offset, 0);
			}
		}

		private long CopyData(Stream source, Stream destination, long length, TransferState state, FileSystem sourceFileSystem, IFileInfo sourceFile, FileSystem destinationFileSystem, IFileInfo destinationFile, long sourceOffset, long destinationOffset)
		{
			byte[] buffer = new byte[BufferSize];
			long total = 0;
			long totalSize = length >= 0 ? length : (sourceFile != null ? sourceFile.Length - sourceOffset : 0);
			while (length < 0 || total < length)
			{
				CheckForCancelation();
				int toRead = length < 0 || length - total > buffer.Length ? buffer.Length : (int)(length - total);
				int read = source.Read(buffer, 0, toRead);
				if (read <= 0)
					break;
				destination.Write(buffer, 0, read);
				total += read;
				if (NeedProgression)
					OnProgress(new FileSystemProgressEventArgs(null, state, total, read, sourceFileSystem, sourceFile != null ? sourceFile.FullName : null, sourceFile,
						destinationFileSystem, destinationFile != null ? destinationFile.FullName : null, destinationFile, source, sourceOffset, destinationOffset, totalSize, destination));
			}
			// A whole file copied from disk to disk keeps its time: TransferFiles sets none between disk file systems.
			FileStream from = source as FileStream, to = destination as FileStream;
			if (sourceOffset == 0 && from != null && to != null && from.Position == from.Length && sourceFileSystem is IDiskCompatibleFileSystem && destinationFileSystem is IDiskCompatibleFileSystem)
			{
				to.Flush();
				File.SetLastWriteTimeUtc(to.SafeFileHandle, File.GetLastWriteTimeUtc(from.SafeFileHandle));
			}
			return total;
		}

		#endregion

		/// <summary>
		/// Returns a new instance with the same options and event handlers.
		/// </summary>
		public override IFileSystem Clone()
		{
			DiskFileSystem clone = new DiskFileSystem();
			clone.changeDirectoryBeforeListing = changeDirectoryBeforeListing;
			clone.changeDirectoryBeforeFileOperation = changeDirectoryBeforeFileOperation;
			clone.currentDirectory = currentDirectory;
			CopyMembersToOtherSystem(clone);
			return clone;
		}

		internal override void ClearTempCurrentDirectory()
		{
			// The disk keeps no temporary current directory.
		}
	}
}
