using System;
using System.IO;
using Quatezo.IO;

namespace Quatezo.Net
{
	/// <summary>
	/// One entry of an FTP listing, or the result of <see cref="Ftp.GetFileInfo"/>.
	/// </summary>
	public class FtpFileInfo : IFileInfo
	{
		private readonly Ftp client;
		private readonly string rawLine;
		private readonly FtpFileOs system;
		private string name;
		private string fullName;
		private readonly long length;
		private readonly FtpFileType fileType;
		private readonly DateTime lastWriteTime;
		private readonly string symlinkPath;
		private readonly string group;
		private readonly string owner;
		private readonly string permissions;

		/// <summary>
		/// Entry parsed from a listing line; fullName is the marker "!" until the listing sets it.
		/// </summary>
		internal FtpFileInfo(Ftp client, string rawLine, FtpFileOs system, string fullName, string name, long length, FtpFileType fileType, DateTime lastWriteTime, string symlinkPath, string group, string owner, string permissions)
		{
			this.client = client;
			this.rawLine = rawLine;
			this.system = system;
			this.fullName = fullName == "!" ? name : fullName;
			this.name = name;
			this.length = length;
			this.fileType = fileType;
			this.lastWriteTime = lastWriteTime;
			this.symlinkPath = symlinkPath;
			this.group = group;
			this.owner = owner;
			this.permissions = permissions;
		}

		internal FtpFileInfo(Ftp client, string fullName, string name, long length, FtpFileType fileType, DateTime lastWriteTime, string symlinkPath, string group, string owner, string permissions)
			: this(client, null, FtpFileOs.Unknown, fullName, name, length, fileType, lastWriteTime, symlinkPath, group, owner, permissions)
		{
		}

		/// <summary>
		/// Parses one LIST line; null when the line is no entry.
		/// </summary>
		public static FtpFileInfo Parse(Ftp client, string line)
		{
			return Parse(client, line, FtpListingCommand.List);
		}

		/// <summary>
		/// Parses one line of a LIST or MLSD listing; null when the line is no entry.
		/// </summary>
		public static FtpFileInfo Parse(Ftp client, string line, FtpListingCommand command)
		{
			return FtpListingParser.Parse(client, line, command);
		}

		public string Name
		{
			get { return name; }
		}

		public string FullName
		{
			get { return fullName; }
			set { fullName = value; }
		}

		public long Length
		{
			get { return length; }
		}

		public bool IsFile
		{
			get { return fileType == FtpFileType.File; }
		}

		public bool IsDirectory
		{
			get { return fileType == FtpFileType.Directory; }
		}

		public bool IsSymlink
		{
			get { return fileType == FtpFileType.Symlink; }
		}

		public FtpFileType FileType
		{
			get { return fileType; }
		}

		public DateTime LastWriteTime
		{
			get { return lastWriteTime; }
		}

		DateTime IFileInfo.LastAccessTime
		{
			get { return lastWriteTime; }
		}

		DateTime IFileInfo.CreationTime
		{
			get { return lastWriteTime; }
		}

		public FileAttributes Attributes
		{
			get { return fileType == FtpFileType.Directory ? FileAttributes.Directory : FileAttributes.Normal; }
		}

		bool IFileInfo.IsArchiveItem
		{
			get { return false; }
		}

		void IFileInfo.UpdateFullName(string newFullName)
		{
			fullName = newFullName;
			name = FileSystemPath.GetRemoteFileName(newFullName);
		}

		/// <summary>
		/// Gets the listing dialect the entry was parsed from.
		/// </summary>
		public FtpFileOs System
		{
			get { return system; }
		}

		/// <summary>
		/// Gets the listing line the entry was parsed from, or null.
		/// </summary>
		public string RawLine
		{
			get { return rawLine; }
		}

		public string SymlinkPath
		{
			get { return symlinkPath; }
		}

		public string Owner
		{
			get { return owner; }
		}

		public string Group
		{
			get { return group; }
		}

		public string Permissions
		{
			get { return permissions; }
		}

		public FileSystem FileSystem
		{
			get { return client; }
		}

		public bool Matches(SearchCondition conditions)
		{
			return conditions == null || conditions.Matches(this);
		}

		public override string ToString()
		{
			return name;
		}
	}
}
