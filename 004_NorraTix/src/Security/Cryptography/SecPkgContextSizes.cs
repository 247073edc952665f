/*
 * Byte sizes an SSPI context reports for tokens, signatures, blocks and trailers.
 */
namespace NorraTix.Security.Cryptography
{
    internal struct SecPkgContextSizes
    {
        public int cbMaxToken;
        public int cbMaxSignature;
        public int cbBlockSize;
        public int cbSecurityTrailer;
    }
}
