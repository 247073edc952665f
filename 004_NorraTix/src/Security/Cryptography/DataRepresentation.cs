namespace NorraTix.Security.Cryptography
{
    enum DataRepresentation
    {
        /// <summary>
        /// Byte order for buffers passed to SSPI; network order is the value the security interface
        /// expects for wire data.
        /// </summary>
        SECURITY_NETWORK_DREP = 0x00000000,
        SECURITY_NATIVE_DREP = 0x00000010
    }
}
