using System;

namespace Quatezo.Net
{
    /// <summary>
    /// Attribute flags of the SFTP drafts.
    /// </summary>
    [Flags]
    internal enum SftpFlags : uint
    {
        SSH_FILEXFER_ATTR_SIZE = 0x00000001,
        SSH_FILEXFER_ATTR_UIDGID = 0x00000002,
        SSH_FILEXFER_ATTR_PERMISSIONS = 0x00000004,
        SSH_FILEXFER_ATTR_ACCESSTIME = 0x00000008,
        SSH_FILEXFER_ATTR_CREATETIME = 0x00000010,
        SSH_FILEXFER_ATTR_MODIFYTIME = 0x00000020,
        SSH_FILEXFER_ATTR_ACL = 0x00000040,
        SSH_FILEXFER_ATTR_OWNERGROUP = 0x00000080,
        SSH_FILEXFER_ATTR_EXTENDED = 0x80000000
    }

    /// <summary>
    /// Type of a file system entry. The values are the POSIX S_IFMT bits.
    /// </summary>
    public enum SftpFileType
    {
        Unknown = 0,
        File = 0x8000,
        Directory = 0x4000,
        Symlink = 0xA000,
        BlockDevice = 0x6000,
        CharacterDevice = 0x2000,
        Socket = 0xC000
    }

    /// <summary>
    /// The type byte of SFTP version 4 and later.
    /// </summary>
    internal enum SftpFileTypeVersion4 : byte
    {
        SSH_FILEXFER_TYPE_REGULAR = 1,
        SSH_FILEXFER_TYPE_DIRECTORY = 2,
        SSH_FILEXFER_TYPE_SYMLINK = 3,
        SSH_FILEXFER_TYPE_SPECIAL = 4,
        SSH_FILEXFER_TYPE_UNKNOWN = 5
    }

    /// <summary>
    /// The permission bits of a file (the low 12 POSIX mode bits).
    /// </summary>
    [Flags]
    public enum SftpFilePermissions
    {
        None = 0,
        OthersExecute = 0x001,
        OthersWrite = 0x002,
        OthersRead = 0x004,
        GroupExecute = 0x008,
        GroupWrite = 0x010,
        GroupRead = 0x020,
        OwnerExecute = 0x040,
        OwnerWrite = 0x080,
        OwnerRead = 0x100,
        Sticky = 0x200,
        SetGroupId = 0x400,
        SetUserId = 0x800
    }

    /// <summary>
    /// How the times a server reports are taken. The two compatibility modes shift them by the
    /// difference between the current UTC offset and the offset at the stored date.
    /// </summary>
    internal enum SftpLocalTime
    {
        Default,
        WeOnlyDo1,
        WeOnlyDo2
    }

    /// <summary>
    /// Transfer mode of the SFTP session.
    /// </summary>
    internal enum SftpTransferMode
    {
        Binary
    }

    /// <summary>
    /// Operating system of the server.
    /// </summary>
    internal enum RemoteServerOs
    {
        Unknown
    }

    /// <summary>
    /// Handler raised once for each entry of a directory listing.
    /// </summary>
    public delegate void SftpListingEventHandler(object sender, SftpListingEventArgs e);
}
