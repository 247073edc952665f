/// <summary>
/// Request outcomes numbered from zero: None, then Ok, then Failure.
/// </summary>
internal enum RequestResult
{
    None,

    Ok,

    Failure
}
