/*
 * Keeps an immutable snapshot of a waypoint-passage session and turns a detector evaluation into a
 * request to move to the next leg. PassageCoordinator.Assess reads a PassageSessionState and
 * checks that the session is eligible. It then checks that the detector's proposal matches the
 * detector state, the active leg, the plan binding and the latest observation. The result is a
 * PassageCoordinationState whose disposition says whether a transition was requested. Acknowledge
 * later folds a commit receipt into that coordination state.
 */
namespace CalveNex.NavCue.Core;

using System.Collections.ObjectModel;

public sealed record PassageCoordinationState
{
    /// <summary>
    /// The constructor is internal, so only this assembly builds coordination states; unused parts
    /// stay null, as with NoProposal.
    /// </summary>
    internal PassageCoordinationState(PassageDisposition disposition,
        WaypointPassageProposal? assessedProposal = null,
        PassageTransitionRequest? outstandingRequest = null,
        PassageCommitReceipt? acknowledgedReceipt = null)
    {
        Disposition = disposition;
        AssessedProposal = assessedProposal;
        OutstandingRequest = outstandingRequest;
        AcknowledgedReceipt = acknowledgedReceipt;
    }

    public PassageDisposition Disposition { get; }
    public WaypointPassageProposal? AssessedProposal { get; }
    public PassageTransitionRequest? OutstandingRequest { get; }
    public PassageCommitReceipt? AcknowledgedReceipt { get; }
}

public sealed record PassageSessionState
{
    internal PassageSessionState(FlightPlan plan,
        PassageBinding binding,
        int activeLegIndex,
        long activation,
        long revision,
        bool terminal,
        PassageObservation? observation,
        bool trustworthy,
        NavigationEvaluation? guidance,
        WaypointPassageState? detectorState,
        PassageCoordinationState coordination,
        IReadOnlyDictionary<PassageCommitIdentity, PassageCommitReceipt>? receipts = null,
        PassageEligibility? eligibility = null)
    {
        FlightPlan = plan;
        Binding = binding;
        ActiveLegIndex = activeLegIndex;
        Activation = activation;
        AuthorityRevision = revision;
        IsTerminal = terminal;
        Observation = observation;
        // With no eligibility passed in, one is derived: without an observation, telemetry counts
        // as disconnected, the phase as Unknown and navigation as not paused, and only the
        // trustworthy flag is kept; otherwise these come from the observation.
        Eligibility = eligibility ?? (observation is null
            ? new PassageEligibility(SimulatorReadState.Disconnected(SimulatorDisconnectReason.None), PassageSimulatorPhase.Unknown, false, trustworthy)
            : new PassageEligibility(
                observation.Telemetry,
                observation.SimulatorPhase,
                observation.NavigationPaused,
                trustworthy));
        CurrentGuidance = guidance;
        DetectorState = detectorState;
        Coordination = coordination;
        // A missing receipt map becomes an empty read-only dictionary, so Receipts is never null.
        Receipts = receipts ?? new ReadOnlyDictionary<PassageCommitIdentity, PassageCommitReceipt>(
            new Dictionary<PassageCommitIdentity, PassageCommitReceipt>());
    }

    public FlightPlan FlightPlan { get; }
    public PassageBinding Binding { get; }
    public int ActiveLegIndex { get; }
    /// <summary>
    /// The target is the waypoint at the end of the active leg; for example, leg 2 targets waypoint
    /// 3.
    /// </summary>
    public int TargetWaypointIndex => ActiveLegIndex + 1;
    public long Activation { get; }
    public long AuthorityRevision { get; }
    public bool IsTerminal { get; }
    public PassageObservation? Observation { get; }
    public PassageEligibility Eligibility { get; }
    public bool MetadataAndDeliveryTrustworthy => Eligibility.MetadataAndDeliveryTrustworthy;
    public NavigationEvaluation? CurrentGuidance { get; }
    public WaypointPassageState? DetectorState { get; }
    public PassageCoordinationState Coordination { get; }
    public IReadOnlyDictionary<PassageCommitIdentity, PassageCommitReceipt> Receipts { get; }

    /// <summary>
    /// A null Observation fails the property pattern, so a session with no observation is never
    /// eligible.
    /// </summary>
    internal bool Eligible =>
        !IsTerminal && Observation is { Discontinuity: false } &&
        Eligibility is { MetadataAndDeliveryTrustworthy: true, NavigationPaused: false } and
        { SimulatorPhase: PassageSimulatorPhase.Running, Telemetry.Phase: SimulatorReadPhase.ConnectedFresh };
}

public sealed record PassageCommitResult(
    PassageDisposition Disposition,
    PassageCommitReceipt? Receipt,
    PassageCommitReceipt? NewOutcome);

public static class PassageCoordinator
{
    internal static PassageCoordinationState Assess(PassageSessionState authority, PassageEvaluation evaluation)
    {
        // ReconciliationRequired is sticky: the evaluation is ignored and the existing
        // coordination is returned, request and receipt included.
        if (authority.Coordination.Disposition == PassageDisposition.ReconciliationRequired)
        {
            return authority.Coordination;
        }

        var proposal = evaluation.NewProposal;
        if (!authority.Eligible)
        {
            // Inhibited still records the proposal, which may be null, but carries no request.
            return new(PassageDisposition.Inhibited, proposal);
        }

        if (proposal is null)
        {
            return new(PassageDisposition.NoProposal);
        }

        var detector = evaluation.State;
        // This cannot be null here, because Eligible already required an observation.
        var observation = authority.Observation!;
        // With three legs, only active index 2 counts as the last leg.
        var lastLeg = authority.ActiveLegIndex == authority.FlightPlan.Legs.Count - 1;
        // The proposal must be the very object the detector holds, not just an equal one. All its
        // identity, epoch, attempt and sequence fields must agree with the detector, the session
        // and the latest observation, and its final-target flag must match lastLeg. Any mismatch
        // rejects it.
        var authenticated = ReferenceEquals(proposal, detector.Proposal)
            && detector.Phase == PassagePhase.Proposed
            && proposal.PlanIdentity == authority.Binding.RouteInstanceIdentity
            && detector.PlanIdentity == proposal.PlanIdentity
            && detector.SelectedLegIndex == authority.ActiveLegIndex
            && proposal.SelectedLegIndex == authority.ActiveLegIndex
            && proposal.TargetWaypointIndex == authority.TargetWaypointIndex
            && proposal.SelectionEpoch == detector.SelectionEpoch
            && proposal.Attempt == detector.Attempt
            && proposal.ContextEpoch == observation.ContextEpoch
            && proposal.Sequence == observation.Sequence
            && proposal.IsFinalTarget == lastLeg
            && detector.Ordering is { } ordering
            && ordering.ContextEpoch == observation.ContextEpoch
            && ordering.Sequence == observation.Sequence;
        if (!authenticated)
        {
            return new(PassageDisposition.Rejected, proposal);
        }

        var action = lastLeg ? PassageAction.Complete : PassageAction.Advance;
        // The commit identity depends only on binding, activation and action, so retries with
        // different evidence share it; the evidence identity adds selection epoch, attempt,
        // context epoch and sequence.
        var commitIdentity = new PassageCommitIdentity(
            authority.Binding, authority.Activation, action);
        var evidenceIdentity = new PassageEvidenceIdentity(
            authority.Binding, authority.Activation, detector.SelectionEpoch, detector.Attempt, observation.ContextEpoch, observation.Sequence);
        // On the last leg the resulting leg index stays the active one; otherwise it moves
        // forward, for example from leg 1 to leg 2.
        var transition = new PassageTransition(
            action,
            authority.ActiveLegIndex,
            authority.TargetWaypointIndex,
            lastLeg ? authority.ActiveLegIndex : authority.ActiveLegIndex + 1);
        // The request records the authority revision that the assessment was based on.
        var request = new PassageTransitionRequest(
            commitIdentity, evidenceIdentity, transition, authority.AuthorityRevision);
        return new(PassageDisposition.TransitionRequested, proposal, request);
    }

    /// <summary>
    /// With no outstanding request, or a receipt whose request identity matches it, the state
    /// becomes Committed and the request is dropped. A receipt for some other request is only
    /// recorded, and the disposition and outstanding request are kept.
    /// </summary>
    internal static PassageCoordinationState Acknowledge(PassageCoordinationState state, PassageCommitReceipt receipt)
        => state.OutstandingRequest is null || state.OutstandingRequest.Identity == receipt.Request.Identity
            ? new(PassageDisposition.Committed, state.AssessedProposal, acknowledgedReceipt: receipt)
            : new(state.Disposition, state.AssessedProposal, state.OutstandingRequest, receipt);
}
