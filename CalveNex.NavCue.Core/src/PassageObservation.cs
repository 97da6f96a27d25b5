/*
 * Immutable record bundling one telemetry read with simulator phase, pause flag, ordering
 * counters, timestamps and discontinuity flag.
 */
namespace CalveNex.NavCue.Core;

public sealed record PassageObservation(
    SimulatorReadState Telemetry,
    PassageSimulatorPhase SimulatorPhase,
    bool NavigationPaused,
    long Sequence,
    long ContextEpoch,
    TimeSpan MonotonicReceiptTime,
    double SimulatorTimeSeconds,
    bool Discontinuity = false)
{
}
