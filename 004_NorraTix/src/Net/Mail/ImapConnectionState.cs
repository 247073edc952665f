/*
 * Immutable pair of a connected flag and a socket error code; Connected and Connection return the
 * same field.
 */
namespace NorraTix.Net.Mail {
    internal class ImapConnectionState {
        private readonly bool _connected;
        private readonly int _errorCode;

        internal ImapConnectionState (bool connected, int errorCode) {
            _connected = connected;
            _errorCode = errorCode;
        }

        public bool Connected {
            get { return _connected; }
        }

        public bool Connection {
            get { return _connected; }
        }

        public int SocketErrorCode {
            get { return _errorCode; }
        }

        /// <summary>
        /// Shared instance for a successful connection with error code zero.
        /// </summary>
        internal static readonly ImapConnectionState OkState = new ImapConnectionState (true, 0);
    }
}
