namespace CalveNex.NavCue.Core;

/// <summary>
/// Current-source state for one configured passage. The embedded <see cref="LiveNavigationState" /> mirrors the
/// passage navigation state; this record adds the host gate and an optional fault.
/// </summary>
public sealed record LiveNavigationHostState
{
    /// <summary>
    /// Navigation is rebuilt from the passage's telemetry, leg index and guidance, so it always
    /// matches Passage at construction.
    /// </summary>
    internal LiveNavigationHostState(
        PassageSessionState passage,
        LiveNavigationHostGate gate,
        LiveNavigationHostDiagnostic? fault)
    {
        Passage = passage;
        // Guidance comes straight from the passage, so this view never adds guidance the passage
        // does not hold.
        Navigation = new LiveNavigationState(
            passage.Eligibility.Telemetry,
            passage.ActiveLegIndex,
            passage.CurrentGuidance);
        Gate = gate;
        Fault = fault;
    }

    public PassageSessionState Passage { get; }

    public LiveNavigationState Navigation { get; }

    public LiveNavigationHostGate Gate { get; }

    public LiveNavigationHostDiagnostic? Fault { get; }
}
