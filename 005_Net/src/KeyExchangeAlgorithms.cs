/// <summary>
/// Flag set of key exchange methods, where Any (255) includes all three bits.
/// </summary>
[System.Flags]
internal enum KeyExchangeAlgorithms
{
    None = 0,

    DiffieHellmanGroup1Sha1 = 1,

    DiffieHellmanGroup14Sha1 = 2,

    DiffieHellmanGroupExchangeSha1 = 4,

    Any = 255
}
