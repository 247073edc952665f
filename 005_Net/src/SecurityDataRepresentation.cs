/// <summary>
/// Data representation values, where Network is 0 and Native is 16.
/// </summary>
internal enum SecurityDataRepresentation
{
    Native = 16,

    Network = 0
}
