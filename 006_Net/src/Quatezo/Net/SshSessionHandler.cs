/*
 * Wraps one SSH.NET SftpClient: Open wires the banner and host-key callbacks, connects, and keeps
 * the client only when Connect succeeds, while Close drops and disposes it. IsConnected is false
 * before Open, after Close, or when the library reports the link gone.
 */
using System;
using Renci.SshNet;

namespace Quatezo.Net
{
    /// <summary>
    /// The SSH session with its SFTP channel: key exchange, host key check, authentication and
    /// disconnection.
    /// </summary>
    internal class SshSessionHandler
    {
        private SftpClient _client;

        internal SftpClient Client
        {
            get { return _client; }
        }

        internal bool IsConnected
        {
            get { return _client != null && _client.IsConnected; }
        }

        /// <summary>
        /// Connects and authenticates. verify decides on the host key; banner receives the
        /// pre-authentication banner.
        /// </summary>
        internal void Open(ConnectionInfo info, Func<HostKeyVerifyingEventArgs, bool> verify, Action<BannerEventArgs> banner)
        {
            // The handler is added to the ConnectionInfo, so each Open with the same info adds one
            // more handler.
            info.AuthenticationBanner += delegate(object sender, Renci.SshNet.Common.AuthenticationBannerEventArgs e)
            {
                banner(new BannerEventArgs(e.BannerMessage, e.Language));
            };
            SftpClient client = new SftpClient(info);
            client.HostKeyReceived += delegate(object sender, Renci.SshNet.Common.HostKeyEventArgs e)
            {
                // The caller's verify result alone decides whether the library accepts the host
                // key.
                e.CanTrust = verify(new HostKeyVerifyingEventArgs(info.Host, info.Port, e.HostKeyName, e.HostKey, e.FingerPrintSHA256, e.KeyLength));
            };
            client.OperationTimeout = info.Timeout;
            try
            {
                client.Connect();
            }
            catch
            {
                // A failed Connect leaves _client as it was.
                client.Dispose();
                throw;
            }
            _client = client;
        }

        internal void Close()
        {
            SftpClient client = _client;
            // Cleared first, so a second Close returns at once and IsConnected reads false even if
            // Disconnect throws.
            _client = null;
            if (client == null)
                return;
            try
            {
                if (client.IsConnected)
                    client.Disconnect();
            }
            finally
            {
                client.Dispose();
            }
        }
    }
}
