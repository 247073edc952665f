/*
 * Wraps SSH.NET SftpClient calls in methods named after SFTP version 3 requests. Each logged
 * request goes through Run, which fetches the client through Client before logging. A disconnected
 * session therefore throws before any command is written. Attributes cross between the two
 * attribute classes by way of an encoded version 3 block. ToAttributes writes the client's values
 * with SshDataWriter and parses them into SftpFileAttributes. SetStat goes the other way: it
 * writes SftpFileAttributes and ApplyAttributes reads the block onto the client's object.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Quatezo.IO;
using Renci.SshNet;
using Renci.SshNet.Sftp;
using RenciAttributes = Renci.SshNet.Sftp.SftpFileAttributes;

namespace Quatezo.Net
{
    /// <summary>
    /// The SFTP requests Sftp sends over the session. Each request is reported to the log
    /// callback as a command, and a failure as a response with the server's error. The client
    /// does not pass on the replies themselves, so a success reports no response. Attributes
    /// cross to and from the wire form of SFTP version 3 through SshDataWriter and SftpPayload.
    /// </summary>
    internal class SftpPacketHandler
    {
        /// <summary>
        /// The same version is used to write and to parse each block, so both sides agree on the
        /// field layout.
        /// </summary>
        private const int ProtocolVersion3 = 3;

        private readonly SshSessionHandler _session;
        /// <summary>
        /// Takes a command text or an error message; each call passes null in the other slot.
        /// </summary>
        private readonly Action<string, string> _log;

        internal SftpPacketHandler(SshSessionHandler session, Action<string, string> log)
        {
            _session = session;
            _log = log;
        }

        /// <summary>
        /// Checked on every access, so a session that drops between calls throws SshException with
        /// ConnectionClosed instead of using a stale client.
        /// </summary>
        private SftpClient Client
        {
            get
            {
                if (!_session.IsConnected)
                    throw new SshException(Messages.InvalidSessionState, SshExceptionStatus.ConnectionClosed);
                return _session.Client;
            }
        }

        /// <summary>
        /// Order matters: the client is fetched, the command is logged, then the request runs. On
        /// failure the message is logged with a null command, and the exception is rethrown with
        /// its stack intact. A success logs nothing more.
        /// </summary>
        private T Run<T>(string command, Func<SftpClient, T> request)
        {
            SftpClient client = Client;
            _log(command, null);
            try
            {
                return request(client);
            }
            catch (Exception x)
            {
                _log(null, x.Message);
                throw;
            }
        }

        /// <summary>
        /// Adapts a void request to the generic path by returning null, so both forms share one
        /// logging and rethrow path.
        /// </summary>
        private void Run(string command, Action<SftpClient> request)
        {
            Run<object>(command, delegate(SftpClient client) { request(client); return null; });
        }

        /// <summary>
        /// Read directly rather than through Run, so nothing is logged, though a closed session
        /// still throws.
        /// </summary>
        internal string GetWorkingDirectory()
        {
            return Client.WorkingDirectory;
        }

        internal void ChangeDirectory(string path)
        {
            // Logged with the same request name that RealPath uses, so the log alone does not tell
            // the two apart.
            Run("SSH_FXP_REALPATH " + path, delegate(SftpClient c) { c.ChangeDirectory(path); });
        }

        /// <summary>
        /// Lists a directory without its . and .. entries. The entries' full names are built from
        /// directoryPath as given.
        /// </summary>
        internal List<SftpFileInfo> List(FileSystem fileSystem, string directoryPath)
        {
            return Run("SSH_FXP_READDIR " + directoryPath, delegate(SftpClient c)
            {
                List<SftpFileInfo> items = new List<SftpFileInfo>();
                foreach (ISftpFile file in c.ListDirectory(directoryPath))
                {
                    // For example, listing "/home" with the entries ".", ".." and "a.txt" yields
                    // one item, whose full name is Combine("/home", "a.txt").
                    if (file.Name == "." || file.Name == "..")
                        continue;
                    // Each entry's attributes are re-encoded through ToAttributes, so listed items
                    // carry the same fields that Stat returns.
                    items.Add(new SftpFileInfo(fileSystem, FileSystemPath.Combine(directoryPath, file.Name), file.Name, ToAttributes(file.Attributes)));
                }
                return items;
            });
        }

        /// <summary>
        /// The attributes of the entry, or null when it does not exist.
        /// </summary>
        internal SftpFileAttributes Stat(string path)
        {
            // Only a missing path is turned into null. Run has already logged its error message by
            // then, so a null result still leaves a response in the log. Every other failure
            // propagates.
            try
            {
                return Run("SSH_FXP_STAT " + path, delegate(SftpClient c) { return ToAttributes(c.GetAttributes(path)); });
            }
            catch (Renci.SshNet.Common.SftpPathNotFoundException)
            {
                return null;
            }
        }

        internal void MakeDirectory(string path)
        {
            Run("SSH_FXP_MKDIR " + path, delegate(SftpClient c) { c.CreateDirectory(path); });
        }

        internal void RemoveDirectory(string path)
        {
            Run("SSH_FXP_RMDIR " + path, delegate(SftpClient c) { c.DeleteDirectory(path); });
        }

        internal void Remove(string path)
        {
            Run("SSH_FXP_REMOVE " + path, delegate(SftpClient c) { c.DeleteFile(path); });
        }

        internal void Rename(string oldPath, string newPath)
        {
            Run("SSH_FXP_RENAME " + oldPath + " " + newPath, delegate(SftpClient c) { c.RenameFile(oldPath, newPath); });
        }

        /// <summary>
        /// The absolute path the server resolves the path to (links followed).
        /// </summary>
        internal string RealPath(string path)
        {
            return Run("SSH_FXP_REALPATH " + path, delegate(SftpClient c) { return c.Get(path).FullName; });
        }

        internal Stream Open(string path, FileMode mode, FileAccess access, long offset)
        {
            return Run("SSH_FXP_OPEN " + path, delegate(SftpClient c)
            {
                // The client opens a relative path against the login directory, not against its
                // working directory, so the path is made absolute here.
                if (!path.StartsWith("/", StringComparison.Ordinal))
                    path = FileSystemPath.Combine(c.WorkingDirectory, path);
                // Mode and access pass to the client unchanged. The handler keeps no reference to
                // the stream, so disposing it falls to the caller.
                SftpFileStream stream = c.Open(path, mode, access);
                // An offset of zero or less leaves the stream where the client opened it; a
                // positive offset seeks from the start.
                if (offset > 0)
                    stream.Seek(offset, SeekOrigin.Begin);
                return stream;
            });
        }

        /// <summary>
        /// Sets the fields that are set in attributes, as SFTP version 3 carries them.
        /// </summary>
        internal void SetStat(string path, SftpFileAttributes attributes)
        {
            // Encoding happens before Run, so a failure here is neither logged nor sent.
            SshDataWriter writer = new SshDataWriter();
            attributes.WriteTo(writer, ProtocolVersion3);
            Run("SSH_FXP_SETSTAT " + path, delegate(SftpClient c)
            {
                // The server's current attributes are fetched first, so fields left out of the
                // block keep their existing values when the whole object is written back.
                RenciAttributes target = c.GetAttributes(path);
                ApplyAttributes(new SftpPayload(writer.ToArray()), target);
                c.SetAttributes(path, target);
            });
        }

        private static void ApplyAttributes(SftpPayload payload, RenciAttributes target)
        {
            // Fields are read in the fixed version 3 order: size, uid and gid, permissions, then
            // times. A clear flag means its bytes are absent, so skipping that read keeps later
            // reads aligned.
            SftpFlags flags = (SftpFlags)payload.ReadUInt32();
            if ((flags & SftpFlags.SSH_FILEXFER_ATTR_SIZE) != 0)
                target.Size = payload.ReadInt64();
            if ((flags & SftpFlags.SSH_FILEXFER_ATTR_UIDGID) != 0)
            {
                target.UserId = (int)payload.ReadUInt32();
                target.GroupId = (int)payload.ReadUInt32();
            }
            if ((flags & SftpFlags.SSH_FILEXFER_ATTR_PERMISSIONS) != 0)
            {
                // Only the low 12 bits are mapped; file-type bits are ignored. For example, mode
                // 0x81A4 sets owner read and write, group read and others read.
                uint mode = payload.ReadUInt32();
                target.IsUIDBitSet = (mode & 0x800) != 0;
                target.IsGroupIDBitSet = (mode & 0x400) != 0;
                target.IsStickyBitSet = (mode & 0x200) != 0;
                target.OwnerCanRead = (mode & 0x100) != 0;
                target.OwnerCanWrite = (mode & 0x80) != 0;
                target.OwnerCanExecute = (mode & 0x40) != 0;
                target.GroupCanRead = (mode & 0x20) != 0;
                target.GroupCanWrite = (mode & 0x10) != 0;
                target.GroupCanExecute = (mode & 0x8) != 0;
                target.OthersCanRead = (mode & 0x4) != 0;
                target.OthersCanWrite = (mode & 0x2) != 0;
                target.OthersCanExecute = (mode & 0x1) != 0;
            }
            if ((flags & SftpFlags.SSH_FILEXFER_ATTR_ACCESSTIME) != 0)
            {
                // One flag carries both times as 32-bit seconds since the Unix epoch, access time
                // first, then write time.
                target.LastAccessTimeUtc = DateTime.UnixEpoch.AddSeconds(payload.ReadUInt32());
                target.LastWriteTimeUtc = DateTime.UnixEpoch.AddSeconds(payload.ReadUInt32());
            }
        }

        /// <summary>
        /// Encodes the attributes the client parsed as an SFTP version 3 attribute block and
        /// reads it back into the library's attribute class.
        /// </summary>
        internal static SftpFileAttributes ToAttributes(RenciAttributes source)
        {
            // The first matching type in the chain sets the type bits, and an entry matching none
            // keeps type 0. For example, a directory with rwxr-xr-x becomes 0x4000 | 0x1ED =
            // 0x41ED.
            uint mode = 0;
            if (source.IsRegularFile) mode = 0x8000;
            else if (source.IsDirectory) mode = 0x4000;
            else if (source.IsSymbolicLink) mode = 0xA000;
            else if (source.IsBlockDevice) mode = 0x6000;
            else if (source.IsCharacterDevice) mode = 0x2000;
            else if (source.IsSocket) mode = 0xC000;
            else if (source.IsNamedPipe) mode = 0x1000;
            if (source.IsUIDBitSet) mode |= 0x800;
            if (source.IsGroupIDBitSet) mode |= 0x400;
            if (source.IsStickyBitSet) mode |= 0x200;
            if (source.OwnerCanRead) mode |= 0x100;
            if (source.OwnerCanWrite) mode |= 0x80;
            if (source.OwnerCanExecute) mode |= 0x40;
            if (source.GroupCanRead) mode |= 0x20;
            if (source.GroupCanWrite) mode |= 0x10;
            if (source.GroupCanExecute) mode |= 0x8;
            if (source.OthersCanRead) mode |= 0x4;
            if (source.OthersCanWrite) mode |= 0x2;
            if (source.OthersCanExecute) mode |= 0x1;

            SshDataWriter writer = new SshDataWriter();
            // All four flags are always set, so every field is written and the block always has
            // the full layout.
            writer.Write((uint)(SftpFlags.SSH_FILEXFER_ATTR_SIZE | SftpFlags.SSH_FILEXFER_ATTR_UIDGID | SftpFlags.SSH_FILEXFER_ATTR_PERMISSIONS | SftpFlags.SSH_FILEXFER_ATTR_ACCESSTIME));
            writer.Write(source.Size);
            writer.Write((uint)source.UserId);
            writer.Write((uint)source.GroupId);
            writer.Write(mode);
            writer.Write(ToUnixTime(source.LastAccessTimeUtc));
            writer.Write(ToUnixTime(source.LastWriteTimeUtc));
            // The block is parsed back through the same payload reader the version 3 format uses,
            // rather than by setting fields one by one.
            return new SftpFileAttributes(new SftpPayload(writer.ToArray()), ProtocolVersion3);
        }

        private static uint ToUnixTime(DateTime utc)
        {
            double seconds = (utc - DateTime.UnixEpoch).TotalSeconds;
            // Times before 1970 clamp to 0, and times past the 32-bit range clamp to
            // uint.MaxValue. The cast truncates fractions, so 1.9 seconds after the epoch becomes
            // 1.
            return (uint)Math.Max(0, Math.Min(seconds, uint.MaxValue));
        }
    }
}
