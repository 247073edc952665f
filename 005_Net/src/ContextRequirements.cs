/// <summary>
/// Lists context requirement flags. Every member except None = 0 is a distinct power of two, so
/// members can be combined bitwise. For example, Confidentiality | Integrity gives 16 + 65536 =
/// 65552.
/// </summary>
internal enum ContextRequirements
{
    None = 0,

    AllocateMemory = 256,

    CallLevel = 4096,

    Confidentiality = 16,

    Connection = 2048,

    Datagram = 1024,

    Delegate = 1,

    ExtendedError = 16384,

    FragmentSupplied = 8192,

    FragmentToFit = 2097152,

    Identify = 131072,

    Integrity = 65536,

    ManualCredentialValidation = 524288,

    MutualAuthentication = 2,

    NullSession = 262144,

    PromptForCredentials = 64,

    ReplayDetect = 4,

    Reserved = 1048576,

    SequenceDetect = 8,

    Stream = 32768,

    UseDceStyle = 512,

    UseSessionKey = 32,

    UseSuppliedCredentials = 128
}
