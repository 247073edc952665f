/*
 * Gives the two SSPI data representation values names for use in this namespace.
 */
namespace NorraTix.Security.Cryptography
{
    enum SspiDataRepresentation
    {
        SECURITY_NETWORK_DREP = 0x00000000,
        SECURITY_NATIVE_DREP = 0x00000010,
        /// <summary>
        /// These aliases equal the constants above, so ToString may return any of the names.
        /// </summary>
        Network = SECURITY_NETWORK_DREP,
        ByteOrdered = SECURITY_NETWORK_DREP,
        SecurityNetworkDrep = SECURITY_NETWORK_DREP,
        Native = SECURITY_NATIVE_DREP,
        SecurityNativeDrep = SECURITY_NATIVE_DREP
    }
}
