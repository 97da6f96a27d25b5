namespace CalveNex.NavCue.App;

/// <summary>All visible values owned by the telemetry monitor presentation channel.</summary>
public enum TelemetryPresentationState
{
    /// <summary>
    /// Values are shown by the telemetry channel; the navigation channel keeps its own separate
    /// set.
    /// </summary>
    Unavailable,
    Offline,
    Connecting,
    Waiting,
    Fresh,
    Stale,
    Retrying,
    Disconnecting,
    Updating,
    Requested,
    Advisory
}

/// <summary>All visible values owned by the Plan/nav monitor presentation channel.</summary>
public enum NavigationPresentationState
{
    /// <summary>
    /// Adds NoPlan, Ready, NoGuidance and Synchronizing, which the telemetry channel has no
    /// equivalent for.
    /// </summary>
    Unavailable,
    NoPlan,
    Connecting,
    Waiting,
    Ready,
    NoGuidance,
    Stale,
    Offline,
    Retrying,
    Disconnecting,
    Updating,
    Requested,
    Synchronizing,
    Advisory
}
