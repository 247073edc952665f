using System;

namespace Quatezo.Net
{
    /// <summary>
    /// Lets the handler accept or reject the host key the server presents.
    /// </summary>
    public class HostKeyVerifyingEventArgs : EventArgs
    {
        private readonly string _serverName;
        private readonly int _port;
        private readonly string _hostKeyAlgorithm;
        private readonly byte[] _hostKey;
        private readonly string _fingerprint;
        private readonly int _keyLength;
        private bool _accept;

        internal HostKeyVerifyingEventArgs(string serverName, int port, string hostKeyAlgorithm, byte[] hostKey, string fingerprint, int keyLength)
        {
            _serverName = serverName;
            _port = port;
            _hostKeyAlgorithm = hostKeyAlgorithm;
            _hostKey = hostKey;
            _fingerprint = fingerprint;
            _keyLength = keyLength;
            _accept = true;
        }

        /// <summary>
        /// Gets the name of the server.
        /// </summary>
        public string ServerName
        {
            get { return _serverName; }
        }

        /// <summary>
        /// Gets the port of the server.
        /// </summary>
        public int Port
        {
            get { return _port; }
        }

        /// <summary>
        /// Gets the host key algorithm name, for example ssh-ed25519.
        /// </summary>
        public string HostKeyAlgorithm
        {
            get { return _hostKeyAlgorithm; }
        }

        /// <summary>
        /// Gets the host key blob.
        /// </summary>
        public byte[] HostKey
        {
            get { return _hostKey; }
        }

        /// <summary>
        /// Gets the SHA-256 fingerprint of the host key (base64, without padding).
        /// </summary>
        public string Fingerprint
        {
            get { return _fingerprint; }
        }

        /// <summary>
        /// Gets the length of the host key in bits.
        /// </summary>
        public int KeyLength
        {
            get { return _keyLength; }
        }

        /// <summary>
        /// Gets or sets whether the host key is accepted. The default is true.
        /// </summary>
        public bool Accept
        {
            get { return _accept; }
            set { _accept = value; }
        }
    }
}
