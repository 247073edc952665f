/// <summary>
/// How UploadFileInternal writes the remote file: at the given offset (from the start it replaces
/// it), or resumed after the bytes the remote file already has.
/// </summary>
internal enum UploadMode
{
    Upload,

    Resume
}
