/// <summary>
/// Immutable pair of a success flag and an integer code, with a shared Success instance holding
/// true and 0.
/// </summary>
internal class OperationStatus
{
    private readonly bool succeeded;
    private readonly int code;

    internal OperationStatus(bool succeeded, int code)
    {
        this.succeeded = succeeded;
        this.code = code;
    }

    public bool Succeeded
    {
        get { return succeeded; }
    }

    public int Code
    {
        get { return code; }
    }

    internal static readonly OperationStatus Success = new OperationStatus(true, 0);
}
