#region Using directives

using System;

using Quatezo;
using Quatezo.IO;
using Quatezo.Net;

#endregion

namespace Quatezo.Net
{
	/// <summary>
	/// Represents the attributes of a file or directory.
	/// </summary>
	/// <remarks>
	/// <para>Note that modification of the properties of this objects only 
	/// affects the state of the object until the object is passed 
	/// to a method that modifies the attributes of a file 
	/// on a remote SFTP server.</para>
	/// </remarks>
	[Serializable]
	public class SftpFileAttributes
	{
		#region Variables

		uint accessTime;
		SftpFlags flags;
		uint groupId;
		string groupName;
		uint modifyTime;
		uint permissions;
		long size;
		uint userId;
		string userName;

		#endregion

		#region Public constructors

		/// <summary>
		/// Initializes a new instance of the <see cref="SftpFileAttributes"/> class.
		/// </summary>
		public SftpFileAttributes()
		{
		}

		#endregion
		internal SftpFileAttributes(uint permissions)
		{
			this.permissions = permissions;
		}

		/// <summary>
		/// Fields are read in wire order: flags, then on version 4 and later a type byte, size,
		/// owner and group names, uid/gid, permissions, times, ACL and extended pairs. Reading any
		/// field out of order shifts every field after it.
		/// </summary>
		internal SftpFileAttributes(SftpPayload payload, int protocolVersion)
		{
			// Read flags field
			uint flag = payload.ReadUInt32();
			// Only the flag bits defined for the protocol version and the top bit are kept, so
			// every later check of any other flag sees zero.
			flags = (SftpFlags)(flag & (protocolVersion >= 4 ? 0x800000FFu : 0x8000000Fu));

			if (protocolVersion >= 4)
			{
				// A type value not listed here leaves the permissions without file-type bits. A
				// permissions field later in the entry can still supply them.
				switch (payload.ReadByte()) // Type
				{
					case 1: permissions = 0x8000; break; // Regular file
					case 2: permissions = 0x4040; break; // Directory
					case 3: permissions = 0xA000; break; // Symbolic link
				}
				permissions |= 0x180; // Fake rw permisions
			}

			if ((flags & SftpFlags.SSH_FILEXFER_ATTR_SIZE) != 0)
				size = payload.ReadInt64();

			if (protocolVersion >= 4)
			{
				if ((flags & SftpFlags.SSH_FILEXFER_ATTR_OWNERGROUP) != 0)
				{
					userName = payload.ReadString();
					groupName = payload.ReadString();
				}
			}

			if ((flags & SftpFlags.SSH_FILEXFER_ATTR_UIDGID) != 0)
			{
				userId = payload.ReadUInt32(); // Uid
				groupId = payload.ReadUInt32(); // Gid
			}

			if ((flags & SftpFlags.SSH_FILEXFER_ATTR_PERMISSIONS) != 0)
			{
				uint per = payload.ReadUInt32(); // Permissions
				// A permissions value without file-type bits keeps the type taken from the version
				// 4 type byte. A value that carries type bits replaces the whole field.
				if ((0xF000u & per) == 0)
					permissions |= per;
				else
					permissions = per;
			}

			if (protocolVersion >= 4)
			{
				if ((flags & SftpFlags.SSH_FILEXFER_ATTR_ACCESSTIME) != 0)
				{
					long lVal = payload.ReadInt64(); // atime
					// The seconds are clamped into uint range. Negative times become 0, and times
					// past uint.MaxValue become uint.MaxValue.
					accessTime = (uint)Math.Max(0, Math.Min(uint.MaxValue, lVal));
					payload.ReadUInt32(); // atime nanoseconds
				}
				if ((flags & SftpFlags.SSH_FILEXFER_ATTR_CREATETIME) != 0)
				{
					// The create time (seconds, then nanoseconds) is read only to move past it. It
					// is not stored.
					payload.ReadInt64();
					payload.ReadUInt32();
				}
				if ((flags & SftpFlags.SSH_FILEXFER_ATTR_MODIFYTIME) != 0)
				{
					long lVal = payload.ReadInt64(); // mtime
					modifyTime = (uint)Math.Max(0, Math.Min(uint.MaxValue, lVal));
					payload.ReadUInt32(); // mtime nanoseconds
				}
			}
			else if ((flags & SftpFlags.SSH_FILEXFER_ATTR_ACCESSTIME) != 0)
			{
				accessTime = payload.ReadUInt32(); // Atime
				modifyTime = payload.ReadUInt32(); // Mtime
			}

			// Skip extended
			if ((flags & SftpFlags.SSH_FILEXFER_ATTR_ACL) != 0)
				payload.ReadBytes();

			if ((flags & SftpFlags.SSH_FILEXFER_ATTR_EXTENDED) != 0)
			{
				// Each extended pair is two length-prefixed values, read and discarded.
				uint pairCount = payload.ReadUInt32();
				for (int i = 0; i < pairCount; i++)
				{
					payload.ReadBytes();
					payload.ReadBytes();
				}
			}
		}

		internal SftpFileAttributes(long size, uint permissions, DateTime lastAccessTime, DateTime lastModificationTime)
		{
			this.size = size;
			this.permissions = permissions;
			this.accessTime = ConvertToUnixTime(lastAccessTime);
			this.modifyTime = ConvertToUnixTime(lastModificationTime);
		}

		private static uint ConvertToUnixTime(DateTime date)
		{
			// Example: 1970-01-02 00:00 UTC gives 86400. Earlier dates clamp to 0. Dates whose
			// Kind is not UTC are converted from local time first.
			TimeSpan ts = date.ToUniversalTime() - new DateTime(1970, 1, 1);
			return (uint)Math.Max(0, Math.Min(ts.TotalSeconds, uint.MaxValue));
		}

		/// <summary>
		/// Adds the regular-file bit when no type bit is set. For the two WeOnlyDo modes it then
		/// shifts both times by the current UTC offset minus the offset that applied at the stored
		/// time.
		/// </summary>
		internal void ApplyLocalTime(SftpLocalTime localTime)
		{
			// Ensure we have a file-type bit so it's not converted to a directory.
			if ((permissions & 0xF000u) == 0)
			{
				permissions |= 0x8000u;
			}

			if (localTime == SftpLocalTime.WeOnlyDo1 || localTime == SftpLocalTime.WeOnlyDo2)
			{
				DateTime lastWriteTime = LastWriteTime;
				DateTime now = DateTime.Now;
				// Example: the offset is +2h now and was +1h at the stored time, so diff is 3600
				// and the time moves one hour forward. A negative diff wraps in the uint cast, and
				// the unchecked addition then subtracts it.
				TimeSpan diff = now - now.ToUniversalTime() - (lastWriteTime - lastWriteTime.ToUniversalTime());

				modifyTime += (uint)(long)diff.TotalSeconds;

				lastWriteTime = LastAccessTime;
				now = DateTime.Now;
				diff = now - now.ToUniversalTime() - (lastWriteTime - lastWriteTime.ToUniversalTime());

				accessTime += (uint)(long)diff.TotalSeconds;
			}
		}

		private static DateTime ConvertFromUnixTime(uint t)
		{
			// Splitting into days and seconds keeps both inside int range for any uint. Example:
			// 90000 is 1 day plus 3600 seconds.
			int days = (int)(t / 86400);
			int seconds = (int)(t % 86400);

			DateTime epoch = new DateTime(1970, 1, 1);
			DateTime date = epoch.AddDays(days);

			return date.AddSeconds(seconds).ToLocalTime();
		}

		/// <summary>
		/// The write order mirrors the reading constructor. On version 4 and later, the access-time
		/// flag widens to access plus modify time. Uid/gid becomes owner/group, written as names,
		/// or as decimal ids when a name is null.
		/// </summary>
		internal void WriteTo(SshDataWriter target, int protocolVersion)
		{
			SftpFlags iflags = flags;

			if (protocolVersion >= 4)
			{
				// Upgrade time to have access and modify time
				if ((iflags & SftpFlags.SSH_FILEXFER_ATTR_ACCESSTIME) != 0)
				{
					iflags &= ~SftpFlags.SSH_FILEXFER_ATTR_ACCESSTIME;
					iflags |= SftpFlags.SSH_FILEXFER_ATTR_ACCESSTIME | SftpFlags.SSH_FILEXFER_ATTR_MODIFYTIME;
				}

				if ((iflags & SftpFlags.SSH_FILEXFER_ATTR_UIDGID) != 0)
				{
					iflags &= ~SftpFlags.SSH_FILEXFER_ATTR_UIDGID;
					iflags |= SftpFlags.SSH_FILEXFER_ATTR_OWNERGROUP;
				}
			}

			// Any flag bit outside 0xBF is never written, even when set.
			target.Write((uint)iflags & 0xBFu);

			// Write type (version 4 only)
			if (protocolVersion >= 4)
			{
				// Only directory, regular file and symlink have their own type byte. Every other
				// type is sent as unknown.
				SftpFileType fileType = (SftpFileType)(int)(permissions & 0xF000u);
				SftpFileTypeVersion4 type;
				if (fileType == SftpFileType.Directory)
					type = SftpFileTypeVersion4.SSH_FILEXFER_TYPE_DIRECTORY;
				else if (fileType == SftpFileType.File)
					type = SftpFileTypeVersion4.SSH_FILEXFER_TYPE_REGULAR;
				else if (fileType == SftpFileType.Symlink)
					type = SftpFileTypeVersion4.SSH_FILEXFER_TYPE_SYMLINK;
				else
					type = SftpFileTypeVersion4.SSH_FILEXFER_TYPE_UNKNOWN;

				target.Write((byte)type);
			}

			if ((iflags & SftpFlags.SSH_FILEXFER_ATTR_SIZE) != 0)
			{
				target.Write(size);
			}

			if (protocolVersion >= 4)
			{
				if ((iflags & SftpFlags.SSH_FILEXFER_ATTR_OWNERGROUP) != 0)
				{
					if (userName != null)
						target.Write(userName);
					else
						target.Write(userId.ToString());
					if (groupName != null)
						target.Write(groupName);
					else
						target.Write(groupId.ToString());
				}
			}
			else if ((iflags & SftpFlags.SSH_FILEXFER_ATTR_UIDGID) != 0)
			{
				target.Write(userId);
				target.Write(groupId);
			}

			if ((iflags & SftpFlags.SSH_FILEXFER_ATTR_PERMISSIONS) != 0)
			{
				target.Write(permissions);
			}

			if (protocolVersion >= 4)
			{
				if ((iflags & SftpFlags.SSH_FILEXFER_ATTR_ACCESSTIME) != 0)
				{
					target.Write((long)accessTime);
				}
				if ((iflags & SftpFlags.SSH_FILEXFER_ATTR_MODIFYTIME) != 0)
				{
					target.Write((long)accessTime);
				}
			}
			else if ((iflags & SftpFlags.SSH_FILEXFER_ATTR_ACCESSTIME) != 0)
			{
				target.Write(accessTime);
				target.Write(modifyTime);
			}
		}

		internal DateTime LastAccessTime { get { return ConvertFromUnixTime(accessTime);}}

		#region Properties

		/// <summary>
		/// Gets or sets name of the file owner's group. If the name cannot be determined, the value is <c>null</c>.
		/// </summary>
		/// <value>The name of the file owner's group.</value>
		public string GroupName
		{
			get
			{
				return groupName;
			}
			set
			{
				// Setting only one name still sets the owner/group flag. WriteTo then sends the
				// other side's numeric id as a string.
				if (value == null)
					throw new ArgumentNullException("value");

				groupName = value;

				flags |= SftpFlags.SSH_FILEXFER_ATTR_OWNERGROUP;
			}
		}

		/// <summary>
		/// Gets or sets the file owner's group id.
		/// </summary>
		/// <value>The group id.</value>
		public int GroupId
		{
			get
			{
				return (int)groupId;
			}
			set
			{
				// Negative ids are rejected so the uint cast cannot wrap. Ids above int.MaxValue
				// read back negative through the getter.
				if (value < 0)
					throw new ArgumentOutOfRangeException("value", value, 
									      "Argument is out of range of valid values.");
				groupId = (uint)value;

				flags |= SftpFlags.SSH_FILEXFER_ATTR_UIDGID;
			}
		}

		/// <summary>
		/// Gets or sets the last write time for the current file or directory. 
		/// </summary>
		/// <value>The last write time.</value>
		public DateTime LastWriteTime
		{
			get
			{
				return ConvertFromUnixTime(modifyTime);
			}
			set
			{
				// Only years 1970 through 2099 are accepted. Both times are set to this value
				// under the single access-time flag.
				if (value.Year < 1970 || value.Year > 2099)
					throw new ArgumentOutOfRangeException("value", value, 
									      "Index is out of the bounds of an array.");

				modifyTime = ConvertToUnixTime(value);
				accessTime = ConvertToUnixTime(value);

				flags |= SftpFlags.SSH_FILEXFER_ATTR_ACCESSTIME;
			}
		}

		/// <summary>
		/// Gets or sets the file permissions.
		/// </summary>
		/// <value>The file permissions.</value>
		public SftpFilePermissions FilePermissions
		{
			get
			{
				// The getter exposes only the low 12 bits. The setter replaces the whole field,
				// type bits included.
				return (SftpFilePermissions)(int)(0xFFFu & permissions);
			}
			set
			{
				permissions = (uint)value;
				flags |= SftpFlags.SSH_FILEXFER_ATTR_PERMISSIONS;
			}
		}

		internal uint Permissions { get { return permissions; } set { permissions = value; } }

		internal long Size { get { return size; } set { size = value; } }

		/// <summary>
		/// Gets or sets the name of the user which owns the file. If the name cannot be determined, the value is <c>null</c>.
		/// </summary>
		/// <value>The name of the user which owns the file.</value>
		public string UserName
		{
			get
			{
				return userName;
			}
			set
			{
				if (value == null)
					throw new ArgumentNullException("value");

				userName = value;

				flags |= SftpFlags.SSH_FILEXFER_ATTR_OWNERGROUP;
			}
		}

		/// <summary>
		/// Gets or sets the user id of the file's owner.
		/// </summary>
		/// <value>The user id.</value>
		public int UserId
		{
			get
			{
				return (int)userId;
			}
			set
			{
				if (value < 0)
					throw new ArgumentOutOfRangeException("value", value, 
									      "Argument is out of range of valid values.");

				userId = (uint)value;

				flags |= SftpFlags.SSH_FILEXFER_ATTR_UIDGID;
			}
		}

		#endregion
	}
}
