/// <summary>
/// Host key algorithm values, where Any (255) includes both the Rsa and Dss bits.
/// </summary>
internal enum HostKeyAlgorithms
{
    None = 0,

    Rsa = 1,

    Dss = 16,

    Any = 255
}
