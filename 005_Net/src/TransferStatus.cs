/// <summary>
/// Transfer states whose values jump from Receiving (2) to Closing (4), then Closed (5).
/// </summary>
internal enum TransferStatus
{
    Ready = 0,

    Sending = 1,

    Receiving = 2,

    Closing = 4,

    Closed = 5
}
