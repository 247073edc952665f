/// <summary>
/// Long bit flags for ciphers, where Auto (255) sets every listed cipher bit.
/// </summary>
[System.Flags]
internal enum EncryptionAlgorithms : long
{
    None = 0L,

    Auto = 255L,

    Aes = 1L,

    Rc4 = 2L,

    Twofish = 4L,

    Blowfish = 16L,

    Des = 32L,

    TripleDes = 64L
}
