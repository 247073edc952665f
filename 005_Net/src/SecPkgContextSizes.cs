/// <summary>
/// Four int sizes: maximum token, maximum signature, block size and security trailer.
/// </summary>
internal struct SecPkgContextSizes
{
    public int cbMaxToken;

    public int cbMaxSignature;

    public int cbBlockSize;

    public int cbSecurityTrailer;
}
