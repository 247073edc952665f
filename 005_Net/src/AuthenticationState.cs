/// <summary>
/// Three authentication progress states, numbered 0 through 2, from not started to completed.
/// </summary>
internal enum AuthenticationState
{
    NotStarted,

    InProgress,

    Completed
}
