/*
 * Declares only enumerations, with no behaviour of their own: host diagnostics and gates, internal
 * test-failure and start settings, and the passage action, diagnostic, path, phase and
 * simulator-phase values that the waypoint passage detector reads and reports.
 */
namespace CalveNex.NavCue.Core;

public enum LiveNavigationHostDiagnosticKind
{
    RetiredInput,
    QueueOverflow,
    DeliveryLoss,
    ProcessingFailure,
    PublicationFailure,
    SubscriberFailure,
    ReplacementRequired
}

public enum LiveNavigationHostGate
{
    CompatibilityInhibited,
    Inhibited,
    SyntheticReady,
    Faulted,
    ReplacementRequired
}

internal enum HostTestFailure
{
    None,
    BeforeCommit,
    AfterCommit,
    BeforePublication
}

internal enum OrderedBoundaryTestFailure
{
    None,
    DropNextDelivery,
    DormantPreparation,
    HeldRestoration
}

internal enum OrderedHostStart
{
    Active,
    Dormant
}

public enum PassageAction
{
    Advance,
    Complete
}

public enum PassageDiagnostic
{
    AwaitingApproach,
    Armed,
    Encountered,
    ConfirmingDeparture,
    ProposalReady,
    NavigationPaused,
    SimulatorNotRunning,
    TelemetryUnavailable,
    Discontinuity,
    SampleGap,
    NonIncreasingTime,
    PositionJump,
    Reversal,
    Deviation,
    EncounterExpired,
    GeometryUnsupported,
    ProvisionalLengthUnsupported,
    SelectionChanged,
    SampleIgnored,
    OutgoingAmbiguous,
    AwaitingDeparture
}

/// <summary>
/// IncomingGate is the reversal path every fresh passage state starts on, and ExclusiveOutgoing is
/// entered only after an encounter.
/// </summary>
public enum PassagePath
{
    IncomingGate,
    ExclusiveOutgoing
}

/// <summary>
/// The detector moves a state through these cases in this order, and every reset sends it back to
/// Unarmed.
/// </summary>
public enum PassagePhase
{
    Unarmed,
    Armed,
    Encountered,
    Proposed
}

public enum PassageSimulatorPhase
{
    Unknown,
    Running,
    Paused
}
