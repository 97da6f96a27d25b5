/*
 * Describes a disposable connection exposing simulator telemetry, started and stopped
 * asynchronously.
 */
using CalveNex.NavCue.Core;

namespace CalveNex.NavCue.App;

public interface ILiveTelemetryConnection : IAsyncDisposable
{
    ISimulatorTelemetrySource Telemetry { get; }
    Task StartAsync();
    Task StopAsync();
}
