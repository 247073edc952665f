/// <summary>
/// Three forwarding kinds: general, and TCP forwarding with or without a port.
/// </summary>
internal enum ForwardingType
{
    General,

    TcpForwardWithPort,

    TcpForwardWithoutPort
}
