/*
 * Immutable positional records describe a passage transition: a request nests a commit identity,
 * an evidence identity and the transition, and a receipt nests the request it answers. Being
 * records, they compare by value across every field.
 */
namespace CalveNex.NavCue.Core;

public sealed record PassageEligibility(
    SimulatorReadState Telemetry,
    PassageSimulatorPhase SimulatorPhase,
    bool NavigationPaused,
    bool MetadataAndDeliveryTrustworthy);

public sealed record PassageEvidenceIdentity(
    PassageBinding Binding,
    long Activation,
    long SelectionEpoch,
    long Attempt,
    long ContextEpoch,
    long Sequence);

public sealed record PassageCommitIdentity(
    PassageBinding Binding,
    long SourceActivation,
    PassageAction Action);

public sealed record PassageTransition(
    PassageAction Action,
    int SourceLegIndex,
    int TargetWaypointIndex,
    int ResultLegIndex);

public sealed record PassageTransitionRequest(
    PassageCommitIdentity Identity,
    PassageEvidenceIdentity Evidence,
    PassageTransition Transition,
    long ExpectedAuthorityRevision);

/// <summary>
/// The whole request is held here, so two receipts are equal only when their requests also match.
/// </summary>
public sealed record PassageCommitReceipt(
    PassageTransitionRequest Request,
    long AuthorityRevision,
    long ResultActivation,
    int ActiveLegIndex,
    bool IsTerminal);
