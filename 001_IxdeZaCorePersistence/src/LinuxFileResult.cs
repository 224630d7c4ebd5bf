namespace IxdeZa.Core.Persistence;

/// <summary>
/// Outcome of one staging step. A default result has InvalidLifetime as its code, so it is never
/// read as Success.
/// </summary>
public readonly struct LinuxFileResult
{
    internal LinuxFileResult(LinuxFileCode code, int nativeError, long bytes, int closeError)
    {
        Code = code;
        NativeError = nativeError;
        Bytes = bytes;
        CloseError = closeError;
    }

    public LinuxFileCode Code { get; }

    public int NativeError { get; }

    /// <summary>
    /// Bytes written and verified by the step, or reached before it failed.
    /// </summary>
    public long Bytes { get; }

    public int CloseError { get; }
}
