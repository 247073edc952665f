/// <summary>
/// How UploadFileInternal writes the remote file: from the start (replacing it), appended to its
/// end, or resumed after the bytes the remote file already has.
/// </summary>
internal enum UploadMode
{
    Upload,

    Append,

    Resume
}
