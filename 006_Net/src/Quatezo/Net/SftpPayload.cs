using System;
using System.Text;

namespace Quatezo.Net
{
    /// <summary>
    /// Big-endian SSH reader over the bytes of one SFTP packet.
    /// </summary>
    internal class SftpPayload
    {
        private readonly byte[] _buffer;
        private readonly int _end;
        private int _position;

        internal SftpPayload(byte[] buffer)
        {
            _buffer = buffer;
            _end = buffer.Length;
        }

        /// <summary>
        /// The index of the next byte to read in the array GetBuffer returns.
        /// </summary>
        internal int ReadPointer
        {
            get { return _position; }
        }

        internal int Remaining
        {
            get { return _end - _position; }
        }

        internal byte[] GetBuffer()
        {
            return _buffer;
        }

        private void Need(int count)
        {
            if (count < 0 || Remaining < count)
                throw new InvalidOperationException("Not enough data.");
        }

        internal byte ReadByte()
        {
            Need(1);
            return _buffer[_position++];
        }

        internal uint ReadUInt32()
        {
            Need(4);
            uint value = (uint)(_buffer[_position] << 24 | _buffer[_position + 1] << 16 | _buffer[_position + 2] << 8 | _buffer[_position + 3]);
            _position += 4;
            return value;
        }

        internal long ReadInt64()
        {
            long high = ReadUInt32();
            long low = ReadUInt32();
            return (high << 32) | low;
        }

        /// <summary>
        /// Reads count raw bytes.
        /// </summary>
        internal byte[] ReadBytes(int count)
        {
            Need(count);
            byte[] data = new byte[count];
            Buffer.BlockCopy(_buffer, _position, data, 0, count);
            _position += count;
            return data;
        }

        /// <summary>
        /// Reads a uint32 length followed by that many bytes.
        /// </summary>
        internal byte[] ReadBytes()
        {
            uint length = ReadUInt32();
            if (length > int.MaxValue)
                throw new InvalidOperationException("Data too long.");
            return ReadBytes((int)length);
        }

        /// <summary>
        /// Reads a uint32 length followed by that many bytes of UTF-8 text.
        /// </summary>
        internal string ReadString()
        {
            byte[] data = ReadBytes();
            return Encoding.UTF8.GetString(data, 0, data.Length);
        }
    }
}
