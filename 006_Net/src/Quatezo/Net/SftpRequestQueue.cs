using System;
using System.IO;

namespace Quatezo.Net
{
    /// <summary>
    /// Moves file data between an SFTP file stream and another stream in chunks of one SFTP
    /// packet, reporting each chunk.
    /// </summary>
    internal class SftpRequestQueue
    {
        private readonly int _chunkSize;

        internal SftpRequestQueue(int chunkSize)
        {
            _chunkSize = chunkSize;
        }

        /// <summary>
        /// Copies length bytes, or up to the end of source when length is negative. After each
        /// chunk, chunkDone gets the running total and the chunk size; returning false stops the
        /// copy. Returns the number of bytes copied.
        /// </summary>
        internal long Copy(Stream source, Stream target, long length, Func<long, int, bool> chunkDone)
        {
            byte[] buffer = new byte[_chunkSize];
            long total = 0;
            while (length < 0 || total < length)
            {
                int count = _chunkSize;
                if (length >= 0 && length - total < count)
                    count = (int)(length - total);
                int read = source.Read(buffer, 0, count);
                if (read == 0)
                    break;
                target.Write(buffer, 0, read);
                total += read;
                if (chunkDone != null && !chunkDone(total, read))
                    break;
            }
            target.Flush();
            return total;
        }
    }
}
