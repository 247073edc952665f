/*
 * Numbers two MD5 digest problems starting at one, leaving zero unnamed.
 */
namespace NorraTix.Security.Cryptography
{
    internal enum Md5DigestIssue : int
    {
        InsufficientEncoding = 1,
        NoQopValueRecognized = 2
    }   
}
