using System.Diagnostics;

namespace CalveNex.NavCue.Fsuipc7;

/// <summary>
/// The worker executable as a child process: its one argument is the client directory, and its
/// standard input and output carry the worker protocol.
/// </summary>
internal sealed class Fsuipc7WorkerProcess : IFsuipc7WorkerProcess
{
    private readonly ProcessStartInfo _startInfo;
    private Process? _process;

    public Fsuipc7WorkerProcess(string workerPath, string clientDirectory)
    {
        _startInfo = new ProcessStartInfo(workerPath)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true
        };
        _startInfo.ArgumentList.Add(clientDirectory);
    }

    public Stream Input => Started.StandardInput.BaseStream;

    public Stream Output => Started.StandardOutput.BaseStream;

    /// <summary>A worker that never started has nothing left running.</summary>
    public bool HasExited => _process is null || _process.HasExited;

    private Process Started => _process ?? throw new InvalidOperationException("The FSUIPC7 worker is not started.");

    public void StartAndAssign() =>
        _process = Process.Start(_startInfo) ?? throw new IOException("The FSUIPC7 worker did not start.");

    public void Terminate() => _process?.Kill(entireProcessTree: true);

    public Task WaitForExitAsync(CancellationToken cancellationToken) =>
        _process?.WaitForExitAsync(cancellationToken) ?? Task.CompletedTask;

    public void Dispose() => _process?.Dispose();
}
