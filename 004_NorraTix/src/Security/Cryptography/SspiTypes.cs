/*
 * Flag values for the security context requirements used with SSPI, and the direction in which
 * credentials are used.
 */
namespace NorraTix.Security.Cryptography {
    internal enum SspiSecurityContextRequirements {
        NONE = 0,
        ALLOCATE_MEMORY = 0x100,
        CALL_LEVEL = 0x1000,
        CONFIDENTIALITY = 0x10,
        CONNECTION = 0x800,
        DATAGRAM = 0x400,
        DELEGATE = 0x01,
        EXTENDED_ERROR = 0x4000,
        FRAGMENT_SUPPLIED = 0x2000,
        FRAGMENT_TO_FIT = 0x200000,
        IDENTIFY = 0x20000,
        INTEGRITY = 0x10000,
        MANUAL_CRED_VALIDATION = 0x80000,
        MUTUAL_AUTH = 0x02,
        NULL_SESSION = 0x40000,
        PROMPT_FOR_CREDS = 0x40,
        REPLAY_DETECT = 0x04,
        RESERVED1 = 0x100000,
        SEQUENCE_DETECT = 0x08,
        STREAM = 0x8000,
        USE_DCE_STYLE = 0x200,
        USE_SESSION_KEY = 0x20,
        USE_SUPPLIED_CREDS = 0x80,
        /// <summary>
        /// These mixed-case members are aliases with the same values as NONE, CONNECTION and
        /// INTEGRITY, so either spelling can be combined with the other flags.
        /// </summary>
        None = NONE,
        Connection = CONNECTION,
        Integrity = INTEGRITY
    }

    internal enum CredentialUse {
        /// <summary>
        /// Both equals Inbound combined with Outbound, since 1 | 2 = 3.
        /// </summary>
        Both = 3,
        Inbound = 1,
        Outbound = 2
    }
}
