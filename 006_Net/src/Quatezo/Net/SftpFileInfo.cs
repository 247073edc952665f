#region Using directives

using System;
using System.Globalization;
using System.IO;
using System.Text;

using Quatezo;
using Quatezo.IO;

#endregion

namespace Quatezo.Net
{
	/// <summary>
	/// Represents a file or directory on an SFTP server.
	/// </summary>
	[Serializable]
	public class SftpFileInfo : IFileInfo
	{
		private readonly SftpFileAttributes attributes;
		private string name;
		private readonly string longName;
		private string fullName;
		private readonly System.IO.FileAttributes fileAttributes;
		private readonly FileSystem fileSystem;


		/// <summary>
		/// Reads one listing entry in wire order: the filename, then (below version 4) the long
		/// name, then the attributes.
		/// </summary>
		internal SftpFileInfo(FileSystem fileSystem, string dirPath, SftpPayload payload, int protocolVersion, bool oldLongName)
		{
			this.fileSystem = fileSystem;

			name = payload.ReadString();

			// Entries from version 4 and later carry no long name. It stays null, and LongName
			// builds one instead.
			if (protocolVersion < 4)
				if (!oldLongName)
					longName = payload.ReadString();
				else
					longName = ReadOldLongName(payload);

			attributes = new SftpFileAttributes(payload, protocolVersion);

			// The Directory flag is derived once, at construction. Later changes to the
			// permissions do not update it.
			fileAttributes = FileAttributes.Normal;

			if (IsDirectory)
				fileAttributes |= FileAttributes.Directory;

			// A null dirPath makes the full name the bare name.
			if (dirPath != null)
				fullName = FileSystemPath.Combine(dirPath, name);
			else
				fullName = name;
		}

		/// <summary> 
		/// Initializes an instance of <see cref="SftpFileInfo"/> class given a file's name and attributes.
		/// </summary>
		/// <param name="fileSystem">The file system.</param>
		/// <param name="fullName">The full name of the file or directory.</param>
		/// <param name="filename">The file name.</param>
		/// <param name="attrs">The file's attributes.</param>
		public SftpFileInfo(FileSystem fileSystem, string fullName, string filename, SftpFileAttributes attrs)
		{
			this.fileSystem = fileSystem;
			this.fullName = fullName;
			name = filename;

			attributes = attrs;

			fileAttributes = FileAttributes.Normal;

			if (IsDirectory)
				fileAttributes |= FileAttributes.Directory;
		}

		internal void ApplyLocalTime(SftpLocalTime localTime)
		{
			attributes.ApplyLocalTime(localTime);
		}

		/// <summary>
		/// Creates a partial emulation of a UNIX ls -l command result line, based
		/// on available data. This may be useful to those implementing pure SFTP
		/// receivers that still want to implement UNIX style directory listings
		/// like WS_FTP.
		/// </summary>
		/// <param name="systemTime">The system time, to base file format decision on.</param>
		/// <returns>The emulated listing line.</returns>
		internal string CreateLongname(DateTime systemTime)
		{
			// A long name sent by the server is returned as is. An emulated line is built only
			// when none was sent.
			if (longName != null)
				return longName;

			StringBuilder longNameBuilder = new StringBuilder();

			switch (FileType)
			{
				case SftpFileType.File: longNameBuilder.Append("-rw-------   1 "); break;
				case SftpFileType.Symlink: longNameBuilder.Append("drwx------   1 "); break;
				case SftpFileType.Directory: longNameBuilder.Append("drwx------   2 "); break;
				case SftpFileType.BlockDevice: longNameBuilder.Append("b---------   1 "); break;
				default: longNameBuilder.Append("----------   1 "); break;
			}
			// Names are padded to 8 columns, and longer names push the later columns right. The
			// placeholders are also 8 characters wide.
			if (UserName != null)
				longNameBuilder.Append(UserName.PadRight(8));
			else
				longNameBuilder.Append("no-user ");

			longNameBuilder.Append(' ');

			if (GroupName != null)
				longNameBuilder.Append(GroupName.PadRight(8));
			else
				longNameBuilder.Append("no-group");

			longNameBuilder.Append(' ');

			longNameBuilder.Append(Length.ToString(CultureInfo.InvariantCulture).PadLeft(9));

			longNameBuilder.Append(' ');

			DateTime lastWrite = LastWriteTime;
			// The year is shown for entries from another year, or more than a day ahead of
			// systemTime. Otherwise the clock time is shown. Both formats are the same width, so
			// the name column stays aligned.
			if (systemTime.Year != lastWrite.Year || lastWrite > systemTime.AddDays(1))
			{
				longNameBuilder.AppendFormat(CultureInfo.InvariantCulture,
						      "{0:MMM dd  yyyy} ",
						      lastWrite);
			}
			else
			{
				longNameBuilder.AppendFormat(CultureInfo.InvariantCulture,
						      "{0:MMM dd HH:mm} ",
						      lastWrite);
			}
			longNameBuilder.Append(name);

			return longNameBuilder.ToString();
		}

		/// <summary>
		/// Extracts the longname directly from the payload instead of using an
		/// intermediate ASCII string. This works around a bug in WS_FTP
		/// </summary>
		/// <param name="payload">The payload to read from.</param>
		/// <returns>The long name.</returns>
		private static string ReadOldLongName(SftpPayload payload)
		{
			// The length prefix is treated as a count of characters. The loop walks UTF-8
			// sequences to find how many bytes those characters occupy.
			uint length = payload.ReadUInt32();
			byte[] data = payload.GetBuffer();

			int index = payload.ReadPointer;
			int remaining = payload.Remaining;

			// Caps the count at 65535 characters, and fails if fewer bytes than characters remain.
			if (length > 65535)
				throw new InvalidOperationException("Data too long.");

			if (remaining < length)
				throw new InvalidOperationException("Not enough data.");

			for (int i = 0; i < length; i++)
			{
				int octets = 0;

				byte b = data[index];

				// The lead byte sets the sequence length. Any lead byte not listed leaves octets
				// at 0 and throws.
				if (b < 0x7f)
					octets = 1;
				else if (b >= 0xc2 && b <= 0xdf)
					octets = 2;
				else if (b >= 0xe0 && b <= 0xef)
					octets = 3;
				else if (b >= 0xf0 && b <= 0xf4)
					octets = 4;

				if (octets == 0 || remaining < octets)
					throw new InvalidOperationException("Unable to apply workaround for WS_FTP SFTPv3 bug.");

				index += octets;
				remaining -= octets;
			}

			// ReadPointer has not moved yet, so len is the byte span of the characters. ReadBytes
			// then advances past them.
			int len = index - payload.ReadPointer;

			byte[] chars = payload.ReadBytes(len);

			return Encoding.UTF8.GetString(chars, 0, chars.Length);
		}


		#region IFileInfo Members
		/// <summary>
		/// Gets the date and time the current file or directory was last accessed.
		/// </summary>
		/// <value>The last access time.</value>
		public DateTime LastAccessTime
		{
			get
			{
				return attributes.LastAccessTime;
			}
		}


		DateTime IFileInfo.CreationTime
		{
			get
			{
				// Creation time is not available through this type. Reading it always throws.
				throw new FileOperationException("The '{0}' operation is not supported.", 
								 FileOperationExceptionStatus.NotSupported);
			}
		}

		/// <summary>
		/// Gets the file owner's group.
		/// </summary>
		/// <value>The group name.</value>
		public string GroupName
		{
			get
			{
				return attributes.GroupName;
			}
		}

		/// <summary>
		/// Gets the file owner's group id.
		/// </summary>
		/// <value>The group id.</value>
		public int GroupId
		{
			get
			{
				return attributes.GroupId;
			}
		}

		/// <summary>
		/// Gets a value indicating whether the file represents a directory file 
		/// (or is a directory file only).
		/// </summary>
		public bool IsDirectory
		{
			get
			{
				// The type bits decide the kind. IsFile and FileType also treat zero type bits as
				// a regular file.
				return (attributes.Permissions & 0xF000u) == 0x4000u;
			}
		}

		/// <summary>
		/// Gets a value indicating whether the file represents a regular file.
		/// </summary>
		public bool IsFile
		{
			get
			{
				uint t = (attributes.Permissions & 0xF000u);
				return (t == 0x8000u || t == 0);
			}
		}

		/// <summary>
		/// Gets a value indicating whether the the file represents a symbolic link.
		/// </summary>
		public bool IsSymlink
		{
			get
			{
				return (attributes.Permissions & 0xF000u) == 0xA000u;
			}
		}

		bool IFileInfo.IsArchiveItem
		{
			get
			{
				return false;
			}
		}

		/// <summary>
		/// Gets the time the current file or directory was last written to.
		/// </summary>
		public DateTime LastWriteTime
		{
			get
			{
				return attributes.LastWriteTime;
			}
		}

		/// <summary>
		/// Gets the file or directory name.
		/// </summary>
		public string Name
		{
			get
			{
				return name;
			}
		}

		/// <summary>
		/// Gets the full path of the directory or file.
		/// </summary>
		public string FullName
		{
			get
			{
				return fullName;
			}
		}

		void IFileInfo.UpdateFullName(string newFullName)
		{
			fullName = newFullName;
			// Re-deriving the name keeps it consistent with the new full name.
			name = FileSystemPath.GetRemoteFileName(fullName);
		}

		/// <summary>
		/// Gets the file system.
		/// </summary>
		/// <value>The file provider.</value>
		public FileSystem FileSystem
		{
			get
			{
				return fileSystem;
			}
		}

		/// <summary>
		/// Gets the <see cref="FileAttributes"/> of the current <see cref="SftpFileInfo"/>.
		/// </summary>
		public FileAttributes Attributes
		{
			get
			{
				return fileAttributes;
			}
		}

		/// <summary>
		/// Gets the file or directory name as it would be displayed by an SFTP
		/// LIST command. If this was not parsed from a listing command, return the
		/// emulated long name.
		/// </summary>
		public string LongName
		{
			get
			{
				if (longName != null)
					return longName;

				// The line is built from the current local time, so the date column can change
				// form between calls.
				return CreateLongname(DateTime.Now);
			}
		}

		/// <summary>
		/// Gets the file permissions for this file/directory.
		/// </summary>
		public SftpFilePermissions FilePermissions
		{
			get
			{
				return attributes.FilePermissions;
			}
		}

		/// <summary>
		/// Gets the size in bytes of the current file.
		/// </summary>
		public long Length
		{
			get
			{
				return attributes.Size;
			}
		}

		/// <summary>
		/// Gets the type of the file object.
		/// </summary>
		public SftpFileType FileType
		{
			get
			{
				switch (attributes.Permissions & 0xF000u)
				{
					case 0x6000:
						return SftpFileType.BlockDevice;
					case 0x2000:
						return SftpFileType.CharacterDevice;
					case 0x4000:
						return SftpFileType.Directory;
					case 0xC000:
						return SftpFileType.Socket;
					case 0xA000:
						return SftpFileType.Symlink;
					case 0x8000:
					case 0:
						return SftpFileType.File;
					default:
						return SftpFileType.Unknown;
				}
			}
		}


		/// <summary>
		/// Gets the name of the user.
		/// </summary>
		public string UserName
		{
			get
			{
				return attributes.UserName;
			}
		}

		/// <summary>
		/// Gets the user identifier.
		/// </summary>
		public int UserId
		{
			get
			{
				return attributes.UserId;
			}
		}


		/// <summary>
		/// <see cref="SearchCondition" />
		/// </summary>
		public bool Matches(string pattern)
		{
			// This overload always ignores case.
			return FileSystem.IsWildcardMatch(pattern, this.Name, true);
		}

		/// <summary>
		/// <see cref="SearchCondition" />
		/// </summary>
		public bool Matches(string pattern, bool ignoreCase)
		{
			return FileSystem.IsWildcardMatch(pattern, this.Name, ignoreCase);
		}

		/// <summary>
		/// <see cref="SearchCondition" />
		/// </summary>
		public bool Matches(SearchCondition conditions)
		{
			// Null conditions match every entry.
			return conditions == null || conditions.Matches(this);
		}
		#endregion
		/// <summary>
		/// Returns a <see cref="String"/> that represents the current <see cref="SftpFileInfo"/>.
		/// </summary>
		/// <returns>A <see cref="String" /> that represents the current <see cref="SftpFileInfo"/>.</returns>
		public override string ToString()
		{
			return name;
		}
	}
}
