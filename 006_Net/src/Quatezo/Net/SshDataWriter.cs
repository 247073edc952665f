/*
 * Builds SSH wire data in memory: each Write appends to one MemoryStream in big-endian order,
 * integers as fixed four or eight bytes and strings with a uint32 length prefix, and ToArray hands
 * back everything written so far.
 */
using System;
using System.IO;
using System.Text;

namespace Quatezo.Net
{
    /// <summary>
    /// Big-endian SSH writer.
    /// </summary>
    internal class SshDataWriter
    {
        private readonly MemoryStream _stream = new MemoryStream();

        internal void Write(byte value)
        {
            _stream.WriteByte(value);
        }

        internal void Write(uint value)
        {
            _stream.WriteByte((byte)(value >> 24));
            _stream.WriteByte((byte)(value >> 16));
            _stream.WriteByte((byte)(value >> 8));
            _stream.WriteByte((byte)value);
        }

        internal void Write(long value)
        {
            Write((uint)((ulong)value >> 32));
            Write((uint)value);
        }

        /// <summary>
        /// Writes a uint32 length followed by the UTF-8 bytes of the text.
        /// </summary>
        internal void Write(string value)
        {
            byte[] data = Encoding.UTF8.GetBytes(value);
            // The prefix counts UTF-8 bytes, not characters, so "é" is written with length 2.
            Write((uint)data.Length);
            _stream.Write(data, 0, data.Length);
        }

        internal byte[] ToArray()
        {
            return _stream.ToArray();
        }
    }
}
