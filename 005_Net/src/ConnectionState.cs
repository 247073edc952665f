/// <summary>
/// Connection states disconnected, connecting and connected, numbered 0, 1 and 2.
/// </summary>
internal enum ConnectionState
{
    Disconnected,

    Connecting,

    Connected
}
