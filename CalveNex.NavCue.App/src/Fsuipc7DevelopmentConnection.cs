/*
 * Wraps an Fsuipc7TelemetrySource as a live telemetry connection, forwarding start, stop,
 * disposal, status and advisory checks directly to it. CreatePackaged builds a source whose
 * transport runs the worker executable from the app's fsuipc7 subfolder, first checking that the
 * worker's required files are present. The offline-fake flag only changes the display name.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using CalveNex.NavCue.Core;
using CalveNex.NavCue.Fsuipc7;

namespace CalveNex.NavCue.App;

internal sealed class Fsuipc7DevelopmentConnection :
    ILiveTelemetryConnection, IAsyncDisposable
{
    private readonly Fsuipc7TelemetrySource _source;
    private readonly bool _offlineFake;

    public Fsuipc7DevelopmentConnection(
        Fsuipc7TelemetrySource source, bool offlineFake = true)
    {
        _source = source;
        _offlineFake = offlineFake;
    }

    internal string DisplayName => _offlineFake ? "FSUIPC7 (offline fake)" : "FSUIPC7";
    public ISimulatorTelemetrySource Telemetry => _source;

    public Task StartAsync() => _source.StartAsync();

    public Task StopAsync() => _source.StopAsync();

    public ValueTask DisposeAsync() => _source.DisposeAsync();

    internal Fsuipc7Status Status => _source.Status;

    internal bool IsAdvisoryCurrent(Fsuipc7AdvisorySample sample) =>
        _source.IsAdvisoryCurrent(sample);

    /// <summary>
    /// Handlers are attached to the source's own event, so they stay registered there rather than
    /// on this wrapper.
    /// </summary>
    internal event Action<SimulatorReadState>? AdvisoryChanged
    {
        add => _source.AdvisoryChanged += value;
        remove => _source.AdvisoryChanged -= value;
    }

    internal static Fsuipc7DevelopmentConnection CreatePackaged()
    {
        // The transport is built inside a factory lambda, so the file check in
        // CreatePackagedWorker runs when that lambda is invoked, not when CreatePackaged returns.
        var source = new Fsuipc7TelemetrySource(
            () => new Fsuipc7WorkerTransport(
                CreatePackagedWorker(AppContext.BaseDirectory),
                WorkerDeadlines.Default),
            null,
            null,
            true);
        return new(source, offlineFake: false);
    }

    internal static Fsuipc7WorkerProcess CreatePackagedWorker(string appDirectory)
    {
        // The two-argument GetFullPath resolves "fsuipc7" relative to appDirectory rather than the
        // current working directory.
        var workerDirectory = Path.GetFullPath("fsuipc7", appDirectory);
        string[] requiredFiles =
        [
            "CalveNex.NavCue.Fsuipc7.Worker.dll",
            "CalveNex.NavCue.Fsuipc7.Worker.deps.json",
            "CalveNex.NavCue.Fsuipc7.Worker.runtimeconfig.json",
            "CalveNex.NavCue.Core.dll",
            "CalveNex.NavCue.Fsuipc7.dll"
        ];
        // The loop stops at the first listed file that is missing and reports its name in the
        // exception. The .exe itself is not among the checked files.
        foreach (var file in requiredFiles)
        {
            if (!File.Exists(Path.Combine(workerDirectory, file)))
            {
                throw new FileNotFoundException(
                    "The packaged FSUIPC7 worker is incomplete.", file);
            }
        }

        var workerPath = Path.Combine(workerDirectory, "CalveNex.NavCue.Fsuipc7.Worker.exe");
        return new(workerPath, workerDirectory);
    }

    internal static Func<ILiveTelemetryConnection>? GetStartupFactory(
        string? optIn, string? workerPath = null, string? clientDirectory = null) =>
        null;
}
