/// <summary>
/// Credential directions, where Both (3) equals Inbound (1) OR Outbound (2).
/// </summary>
internal enum CredentialUse
{
    Both = 3,

    Inbound = 1,

    Outbound = 2
}
