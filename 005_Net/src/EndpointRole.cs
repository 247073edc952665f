/// <summary>
/// Endpoint roles with explicit values: Client is 1 and Server is 2.
/// </summary>
internal enum EndpointRole
{
    Server = 2,

    Client = 1
}
