/// <summary>
/// Channel states idle, busy and closed, numbered 0, 1 and 2.
/// </summary>
internal enum ChannelState
{
    Idle,

    Busy,

    Closed
}
