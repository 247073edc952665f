/// <summary>
/// Marks a packet as being sent (0) or received (1).
/// </summary>
internal enum PacketDirection
{
    Send,

    Receive
}
