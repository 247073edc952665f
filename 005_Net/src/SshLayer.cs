/// <summary>
/// Two SSH layers: transport at zero and authentication at one.
/// </summary>
internal enum SshLayer
{
    Transport,

    Authentication
}
