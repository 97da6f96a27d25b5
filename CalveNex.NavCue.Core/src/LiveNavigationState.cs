namespace CalveNex.NavCue.Core;

/// <summary>
/// Immutable snapshot of live telemetry join plus active-leg guidance.
/// Guidance is only present when the telemetry source is connected and fresh.
/// </summary>
public sealed record LiveNavigationState
{
    /// <summary>
    /// Constructed only inside the library, so callers cannot pair guidance with a non-fresh
    /// telemetry state.
    /// </summary>
    internal LiveNavigationState(
        SimulatorReadState telemetryState,
        int activeLegIndex,
        NavigationEvaluation? currentGuidance)
    {
        TelemetryState = telemetryState;
        ActiveLegIndex = activeLegIndex;
        CurrentGuidance = currentGuidance;
    }

    public SimulatorReadState TelemetryState { get; }

    public SimulatorReadPhase Phase => TelemetryState.Phase;

    public int ActiveLegIndex { get; }

    public NavigationEvaluation? CurrentGuidance { get; }
}
