/// <summary>
/// MAC algorithm choices stored as long values, where Any (255) includes both bits.
/// </summary>
internal enum MacAlgorithms : long
{
    None = 0L,

    Primary = 1L,

    Secondary = 2L,

    Any = 255L
}
