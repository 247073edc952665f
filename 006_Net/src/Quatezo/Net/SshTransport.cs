using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using Renci.SshNet;

namespace Quatezo.Net
{
    /// <summary>
    /// The TCP side of an SSH connection: checks that an SSH server answers at the address, and
    /// describes the connection the session opens with the credentials.
    /// </summary>
    internal class SshTransport
    {
        private readonly string _serverName;
        private readonly int _port;
        private readonly int _timeout;
        private string _serverIdentification;

        internal SshTransport(string serverName, int port, int timeout)
        {
            _serverName = serverName;
            _port = port;
            _timeout = timeout;
        }

        /// <summary>
        /// The identification line the server sent, for example SSH-2.0-OpenSSH_9.2p1.
        /// </summary>
        internal string ServerIdentification
        {
            get { return _serverIdentification; }
        }

        /// <summary>
        /// Opens a TCP connection and reads the server's greeting. An SSH server sends a line that
        /// starts with SSH-; an FTP server greets with 220.
        /// </summary>
        internal void Probe()
        {
            try
            {
                using (TcpClient tcp = new TcpClient())
                {
                    if (!tcp.ConnectAsync(_serverName, _port).Wait(_timeout))
                        throw new SshException("Connection timed out.", SshExceptionStatus.Timeout);

                    NetworkStream stream = tcp.GetStream();
                    stream.ReadTimeout = _timeout;
                    // RFC 4253 lets a server send other lines before its identification.
                    for (int i = 0; i < 20; i++)
                    {
                        string line = ReadLine(stream);
                        if (line == null)
                            break;
                        if (line.StartsWith("SSH-", StringComparison.Ordinal))
                        {
                            _serverIdentification = line;
                            return;
                        }
                        if (line.StartsWith("220", StringComparison.Ordinal))
                            throw new SshException(Messages.FtpServerNotSupported, SshExceptionStatus.ConnectFailure);
                    }
                    throw new SshException("The server did not send an SSH identification.", SshExceptionStatus.ProtocolError);
                }
            }
            catch (AggregateException x)
            {
                throw new SshException(x.InnerException.Message, x.InnerException, SshExceptionStatus.ConnectFailure);
            }
            catch (SocketException x)
            {
                throw new SshException(x.Message, x, SshExceptionStatus.ConnectFailure);
            }
            catch (IOException x)
            {
                throw new SshException(x.Message, x, SshExceptionStatus.ConnectionClosed);
            }
        }

        private static string ReadLine(Stream stream)
        {
            StringBuilder line = new StringBuilder();
            while (line.Length < 1024)
            {
                int b = stream.ReadByte();
                if (b < 0)
                    return line.Length > 0 ? line.ToString() : null;
                if (b == '\n')
                    break;
                if (b != '\r')
                    line.Append((char)b);
            }
            return line.ToString();
        }

        /// <summary>
        /// Describes the connection for the session, with the given authentication methods.
        /// </summary>
        internal ConnectionInfo CreateConnectionInfo(string userName, AuthenticationMethod[] methods)
        {
            ConnectionInfo info = new ConnectionInfo(_serverName, _port, userName, methods);
            info.Timeout = TimeSpan.FromMilliseconds(_timeout);
            return info;
        }
    }
}
