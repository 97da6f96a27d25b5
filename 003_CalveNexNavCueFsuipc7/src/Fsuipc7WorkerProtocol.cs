namespace CalveNex.NavCue.Fsuipc7;

/// <summary>
/// Streams carry the request and reply bytes of one exchange at a time.
/// </summary>
internal interface IFsuipc7WorkerProcess : IDisposable
{
    Stream Input { get; }
    Stream Output { get; }
    bool HasExited { get; }
    void StartAndAssign();
    void Terminate();
    Task WaitForExitAsync(CancellationToken cancellationToken);
}

/// <summary>
/// Single byte result codes shared with the helper; their values must match on both sides.
/// </summary>
internal enum WorkerResult : byte { Ok = 0, Unavailable = 1, Failed = 2 }

internal enum WorkerOperation : byte { Open = 1, Read = 2, Close = 3 }
