/*
 * Decides from a stream of telemetry observations when the aircraft has passed the destination of
 * the selected flight-plan leg, and proposes moving to the next leg. WaypointPassageProfile holds
 * the distance, time and angle thresholds, and the detector keeps only the plan and its identity.
 * Each Evaluate call takes the caller's state and returns a newly built one, so the caller must
 * feed the returned state into the next call. An observation first passes ordering and validity
 * checks, any failure of which resets the state to Unarmed and bumps its attempt counter. It then
 * drives the phases Unarmed, Armed, Encountered and Proposed, and SelectLeg starts a fresh epoch
 * for another leg.
 */
namespace CalveNex.NavCue.Core;

public static class WaypointPassageProfile
{
    /// <summary>
    /// Distances are in nautical miles, time limits in seconds, and angles in degrees. Most
    /// distance thresholds are compared through AtLeast and AtMost, which widen them by
    /// DistanceToleranceNauticalMiles so that values equal to a threshold pass despite rounding.
    /// </summary>
    public const double CorridorNauticalMiles = 0.3, EncounterNauticalMiles = 0.3,
        ArmingRemainingNauticalMiles = 0.4,
        ApproachProgressNauticalMiles = 0.1, ApproachMinimumSeconds = 2,
        ApproachWindowSeconds = 20, AlignmentDegrees = 45,
        AngleToleranceDegrees = 1e-8, GateMarginNauticalMiles = 0.05,
        DepartureProgressNauticalMiles = 0.05, DepartureMinimumSeconds = 1,
        RecedingNauticalMiles = 0.02, ReversalNauticalMiles = 0.05,
        EncounterTimeoutSeconds = 20, HistorySeconds = 40,
        MaximumReceiptGapSeconds = 3, MaximumStepNauticalMiles = 0.1,
        DisplacementAllowanceNauticalMiles = 0.01,
        DisplacementSpeedMultiplier = 2,
        ProvisionalMinimumLegNauticalMiles = 0.8,
        EarlyTurnMinimumDegrees = 45, EarlyTurnMaximumDegrees = 135;

    /// <summary>
    /// ApproachSampleCount is the minimum number of approach-window samples from an arming
    /// candidate up to the current one, and HistorySampleLimit caps retained history to the newest
    /// 128 samples.
    /// </summary>
    public const int ApproachSampleCount = 3, HistorySampleLimit = 128;
    /// <summary>
    /// Set wider than the 0.3 nm corridor, so an exclusive-outgoing departure requires the aircraft
    /// to be clearly outside the incoming leg's corridor.
    /// </summary>
    public const double OutgoingExclusivityNauticalMiles = 0.35;
    public const double NearAntipodalRadians = 1e-6;
    public const double DistanceToleranceNauticalMiles = 1e-8;
}

public sealed class WaypointPassageDetector
{
    private readonly FlightPlan _plan;
    private readonly string _planIdentity;

    /// <summary>
    /// Throws on a null plan or a null or whitespace identity. The identity is stamped into every
    /// state and proposal, and ValidateState checks it on each call.
    /// </summary>
    public WaypointPassageDetector(FlightPlan plan, string planIdentity)
    {
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentException.ThrowIfNullOrWhiteSpace(planIdentity);
        _plan = plan; _planIdentity = planIdentity;
    }

    /// <summary>
    /// Throws for an invalid leg. Otherwise starts Unarmed with attempt 0 and no ordering, so the
    /// first observation is accepted without continuity checks.
    /// </summary>
    public WaypointPassageState CreateState(int selectedLegIndex,
        long selectionEpoch = 0)
    {
        NavigationEngine.ValidateLegSelection(_plan, selectedLegIndex);
        return Empty(selectedLegIndex, selectionEpoch, 0, PassageDiagnostic.AwaitingApproach);
    }

    /// <summary>
    /// The epoch increment is checked and throws on overflow. History and attempt are cleared, but
    /// the ordering is kept, so observations already seen are still ignored after the leg changes.
    /// </summary>
    public WaypointPassageState SelectLeg(WaypointPassageState state, int selectedLegIndex)
    {
        ValidateState(state);
        NavigationEngine.ValidateLegSelection(_plan, selectedLegIndex);
        return Empty(selectedLegIndex, checked(state.SelectionEpoch + 1), 0,
            PassageDiagnostic.SelectionChanged, null, state.Ordering);
    }

    /// <summary>
    /// Returns the next state and, when departure is confirmed, a proposal. Check order matters,
    /// because the first failing check names the reset diagnostic.
    /// </summary>
    public PassageEvaluation Evaluate(WaypointPassageState state,
        PassageObservation observation)
    {
        ValidateState(state);
        ArgumentNullException.ThrowIfNull(observation);
        ArgumentNullException.ThrowIfNull(observation.Telemetry);
        // Invalid metadata throws instead of resetting, because the ordering logic below relies on
        // these values being finite and non-negative.
        if (observation.Sequence < 0 || observation.ContextEpoch < 0
            || observation.MonotonicReceiptTime < TimeSpan.Zero
            || !double.IsFinite(observation.SimulatorTimeSeconds)
            || observation.SimulatorTimeSeconds < 0)
            throw new ArgumentOutOfRangeException(nameof(observation),
                "Replay metadata must be finite and non-negative.");

        var ordering = state.Ordering;
        // Stale or duplicate input leaves the state untouched. With stored ordering (epoch 2,
        // sequence 10), observations (2,10) and (1,50) are ignored, while (3,0) is accepted.
        if (ordering is not null
            && (observation.ContextEpoch < ordering.ContextEpoch
                || (observation.ContextEpoch == ordering.ContextEpoch
                    && observation.Sequence <= ordering.Sequence)))
            return new PassageEvaluation(state);

        bool sameContext = ordering is not null
            && observation.ContextEpoch == ordering.ContextEpoch;
        bool receiptDoesNotAdvance = ordering is not null
            && observation.MonotonicReceiptTime <= ordering.ReceiptTime;
        bool simulatorTimeDoesNotAdvance = sameContext
            && observation.SimulatorTimeSeconds <= ordering.SimulatorTimeSeconds;
        // The stored ordering never moves backwards. Receipt time keeps the old value when it does
        // not advance, and simulator time takes the maximum within a context but restarts in a new
        // context.
        var next = new PassageOrdering(observation.ContextEpoch,
            observation.Sequence,
            receiptDoesNotAdvance ? ordering!.ReceiptTime
                : observation.MonotonicReceiptTime,
            sameContext
                ? Math.Max(ordering!.SimulatorTimeSeconds,
                    observation.SimulatorTimeSeconds)
                : observation.SimulatorTimeSeconds);
        // The new ordering is stamped before any reset, so even a rejected sample advances the
        // sequence and receipt time, because Reset reads state.Ordering.
        state = Copy(state, next);
        // These resets carry no seed, which clears history and Previous, so the next sample starts
        // without a previous position.
        if (observation.NavigationPaused) return Reset(state, PassageDiagnostic.NavigationPaused);
        if (observation.SimulatorPhase != PassageSimulatorPhase.Running)
            return Reset(state, PassageDiagnostic.SimulatorNotRunning);
        if (observation.Telemetry.Phase != SimulatorReadPhase.ConnectedFresh)
            return Reset(state, PassageDiagnostic.TelemetryUnavailable);
        if (observation.Discontinuity) return Reset(state, PassageDiagnostic.Discontinuity);
        if (receiptDoesNotAdvance || simulatorTimeDoesNotAdvance)
            return Reset(state, PassageDiagnostic.NonIncreasingTime);

        var incoming = _plan.Legs[state.SelectedLegIndex];
        if (!SphericalLegGeometry.TryCreate(incoming.Origin.Coordinate,
                incoming.Destination.Coordinate, out var incomingGeometry))
            return Reset(state, PassageDiagnostic.GeometryUnsupported);
        // Incoming legs shorter than 0.8 nm, allowing for the tolerance, are not handled at all.
        if (!AtLeast(incomingGeometry.LengthNauticalMiles,
            WaypointPassageProfile.ProvisionalMinimumLegNauticalMiles))
            return Reset(state, PassageDiagnostic.ProvisionalLengthUnsupported);

        var snapshot = observation.Telemetry.Snapshot;
        var current = new GeoCoordinate(snapshot.LatitudeDegrees,
            snapshot.LongitudeDegrees);
        if (!incomingGeometry.TryProject(current, out var incomingProjection))
            return Reset(state, PassageDiagnostic.GeometryUnsupported);

        SphericalLegGeometry? outgoingGeometry = null;
        LegProjection? outgoingProjection = null;
        // The outgoing leg is optional. A last leg, or a geometry or projection failure, leaves
        // both outgoing values null instead of resetting.
        if (state.SelectedLegIndex + 1 < _plan.Legs.Count)
        {
            var outgoing = _plan.Legs[state.SelectedLegIndex + 1];
            if (SphericalLegGeometry.TryCreate(outgoing.Origin.Coordinate,
                    outgoing.Destination.Coordinate, out outgoingGeometry)
                && outgoingGeometry.TryProject(current, out var projection))
                outgoingProjection = projection;
        }

        var currentPoint = new PassageEvidenceSample(observation, current,
            incomingProjection, outgoingProjection);
        var previousPoint = state.Previous;
        // Resets here seed the current sample, so it becomes Previous and later checks can resume
        // from it. After sequence 7 received at 10.0 s, sequence 8 at 12.9 s passes, but sequence
        // 8 at 13.0 s or sequence 9 is treated as a gap.
        if (ordering is not null)
        {
            if (!sameContext)
                return Reset(state, PassageDiagnostic.Discontinuity, currentPoint);
            if (observation.Sequence != ordering.Sequence + 1
                || (observation.MonotonicReceiptTime - ordering.ReceiptTime)
                    .TotalSeconds
                    >= WaypointPassageProfile.MaximumReceiptGapSeconds)
                return Reset(state, PassageDiagnostic.SampleGap, currentPoint);
        }

        // The step limit is the smaller of 0.1 nm and 0.01 nm plus twice the higher ground speed's
        // distance over the elapsed time. At 60 kt over 1 s, that is 0.01 + 2·60·1/3600 ≈ 0.043
        // nm.
        if (previousPoint is not null)
        {
            var previous = previousPoint.Observation;
            var elapsed = observation.SimulatorTimeSeconds
                - previous.SimulatorTimeSeconds;
            var distance = NavigationGeometry.GreatCircleDistanceNauticalMiles(
                previousPoint.Position, current);
            var maximumDistance = WaypointPassageProfile
                    .DisplacementAllowanceNauticalMiles
                + WaypointPassageProfile.DisplacementSpeedMultiplier
                    * Math.Max(previous.Telemetry.Snapshot.GroundSpeedKnots,
                        snapshot.GroundSpeedKnots) * elapsed / 3600;
            if (!AtMost(distance,
                    WaypointPassageProfile.MaximumStepNauticalMiles)
                || !AtMost(distance, maximumDistance))
                return Reset(state, PassageDiagnostic.PositionJump, currentPoint);
        }

        // A proposal is held and only Previous and the ordering are refreshed, but the resets
        // above can still discard it before the caller acts on it.
        if (state.Phase == PassagePhase.Proposed)
            return new PassageEvaluation(Copy(state, next, currentPoint));

        // An encounter at 100 s expires on a sample at 120.5 s. An approach that started more than
        // 40 s ago also expires.
        if (state.EncounterTime is double encounter
            && observation.SimulatorTimeSeconds - encounter
                > WaypointPassageProfile.EncounterTimeoutSeconds)
            return Reset(state, PassageDiagnostic.EncounterExpired, currentPoint);
        if (state.ApproachStartTime is double approachStart
            && observation.SimulatorTimeSeconds - approachStart
                > WaypointPassageProfile.HistorySeconds)
            return Reset(state, PassageDiagnostic.EncounterExpired, currentPoint);

        // Negative while short of the destination and positive beyond it. For example, a 5 nm leg
        // with 4.8 nm along track gives -0.2.
        var incomingTrack = incomingProjection.AlongTrackNauticalMiles
            - incomingGeometry.LengthNauticalMiles;
        bool incomingCorridor = AtMost(
            Math.Abs(incomingProjection.CrossTrackNauticalMiles),
            WaypointPassageProfile.CorridorNauticalMiles);
        // These values are NaN without a previous position, and Aligned treats NaN as not aligned.
        double incomingMovement = previousPoint is null
            ? double.NaN
            : incomingGeometry.MovementAlignmentDegrees(previousPoint.Position,
                current);
        double outgoingMovement = previousPoint is null
            || outgoingGeometry is null
                ? double.NaN
                : outgoingGeometry.MovementAlignmentDegrees(
                    previousPoint.Position, current);
        // Requires an outgoing leg of at least 0.8 nm and a turn of 45° to 135°. A 90° turn
        // qualifies, while a 30° turn does not.
        bool exclusiveOutgoing = outgoingGeometry is not null
            && outgoingProjection is not null
            && AtLeast(outgoingGeometry.LengthNauticalMiles,
                WaypointPassageProfile.ProvisionalMinimumLegNauticalMiles)
            && incomingGeometry.TurnAngleDegrees(outgoingGeometry)
                >= WaypointPassageProfile.EarlyTurnMinimumDegrees
                    - WaypointPassageProfile.AngleToleranceDegrees
            && incomingGeometry.TurnAngleDegrees(outgoingGeometry)
                <= WaypointPassageProfile.EarlyTurnMaximumDegrees
                    + WaypointPassageProfile.AngleToleranceDegrees;
        // The along-track value must lie in [0, leg length) on the outgoing leg. The
        // null-forgiving use is sound because a projection exists only when its geometry exists.
        bool exclusiveOutgoingCorridor = outgoingProjection is not null
            && AtMost(Math.Abs(outgoingProjection.Value.CrossTrackNauticalMiles),
                WaypointPassageProfile.CorridorNauticalMiles)
            && outgoingProjection.Value.AlongTrackNauticalMiles >= 0
            && !AtLeast(outgoingProjection.Value.AlongTrackNauticalMiles,
                outgoingGeometry!.LengthNauticalMiles);

        var path = state.ReversalPath;
        double? peak = state.ReversalPeak;
        // Once armed, progress on the active path may not fall more than 0.05 nm below the running
        // peak. For example, a peak of 4.90 and progress of 4.84 gives a drop of 0.06 and a
        // Reversal reset.
        if (state.Phase != PassagePhase.Unarmed && previousPoint is not null)
        {
            bool outgoingTrackPoint = path == PassagePath.ExclusiveOutgoing
                || (state.Phase == PassagePhase.Encountered && exclusiveOutgoing
                    && exclusiveOutgoingCorridor && Aligned(outgoingMovement));
            // After switching to the outgoing path, a sample without an outgoing projection cannot
            // be measured, so the attempt restarts.
            if (outgoingTrackPoint && outgoingProjection is null)
                return Reset(state, PassageDiagnostic.GeometryUnsupported, currentPoint);
            double progress = outgoingTrackPoint
                ? outgoingProjection!.Value.AlongTrackNauticalMiles
                : incomingProjection.AlongTrackNauticalMiles;
            double maximum = peak ?? progress;
            // Incoming and outgoing along-track values lie on different legs, so on switching, the
            // peak is rebuilt from outgoing progress since the encounter. Samples without an
            // outgoing projection count as the current progress. The path then stays outgoing
            // until a reset.
            if (outgoingTrackPoint && path != PassagePath.ExclusiveOutgoing)
            {
                path = PassagePath.ExclusiveOutgoing;
                maximum = state.History
                    .Where(point => state.EncounterTime is not null
                        && point.Observation.SimulatorTimeSeconds
                            >= state.EncounterTime.Value)
                    .Select(point => point.Outgoing is null
                        ? progress
                        : point.Outgoing.Value.AlongTrackNauticalMiles)
                    .Append(progress).Max();
            }
            if (maximum - progress
                > WaypointPassageProfile.ReversalNauticalMiles
                    + WaypointPassageProfile.DistanceToleranceNauticalMiles)
                return Reset(state, PassageDiagnostic.Reversal, currentPoint);
            peak = Math.Max(maximum, progress);
            // Leaving the incoming corridor is tolerated only after an encounter, and only inside
            // a qualifying outgoing corridor.
            if (!incomingCorridor
                && !(state.Phase == PassagePhase.Encountered && exclusiveOutgoing
                    && exclusiveOutgoingCorridor))
                return Reset(state, PassageDiagnostic.Deviation, currentPoint);
        }

        // Keeps samples from the last 40 s of simulator time plus the current one, limited to the
        // newest 128.
        var retained = state.History
            .Where(point => observation.SimulatorTimeSeconds
                    - point.Observation.SimulatorTimeSeconds
                <= WaypointPassageProfile.HistorySeconds).Append(currentPoint)
            .TakeLast(WaypointPassageProfile.HistorySampleLimit).ToArray();

        var phase = state.Phase;
        double? approachStartTime = state.ApproachStartTime;
        if (phase == PassagePhase.Unarmed)
        {
            // To arm, the aircraft must be inside the corridor, short of the destination, and
            // aligned with the leg whenever its movement is known.
            if (!incomingCorridor || incomingTrack >= 0
                || (previousPoint is not null && double.IsFinite(incomingMovement)
                    && !Aligned(incomingMovement)))
                return Reset(state, PassageDiagnostic.AwaitingApproach, currentPoint);
            var approach = retained.Where(point => observation.SimulatorTimeSeconds
                    - point.Observation.SimulatorTimeSeconds <= WaypointPassageProfile.ApproachWindowSeconds).ToArray();
            PassageEvidenceSample? start = null;
            // Every sample in the 20 s window must stay in the corridor and short of the leg end.
            // The earliest candidate with at least three samples from it onwards must then show
            // 0.4 nm still to go, be at least 2 s old, and show 0.1 nm of progress in both
            // along-track and distance to target. On a 10 nm leg, samples at 8.00 nm (0 s), 8.05
            // nm (1 s) and 8.12 nm (2.2 s) arm from the first sample.
            if (approach.All(point => AtMost(Math.Abs(point.Incoming.CrossTrackNauticalMiles), WaypointPassageProfile.CorridorNauticalMiles)
                    && point.Incoming.AlongTrackNauticalMiles < incomingGeometry.LengthNauticalMiles))
                start = approach
                    .Where((_, index) => approach.Length - index
                        >= WaypointPassageProfile.ApproachSampleCount)
                    .FirstOrDefault(first => incomingGeometry
                            .LengthNauticalMiles
                            - first.Incoming.AlongTrackNauticalMiles
                            >= WaypointPassageProfile.ArmingRemainingNauticalMiles
                        - WaypointPassageProfile.DistanceToleranceNauticalMiles
                        && observation.SimulatorTimeSeconds
                            - first.Observation.SimulatorTimeSeconds
                            >= WaypointPassageProfile.ApproachMinimumSeconds
                        && AtLeast(incomingProjection.AlongTrackNauticalMiles
                                - first.Incoming.AlongTrackNauticalMiles,
                            WaypointPassageProfile.ApproachProgressNauticalMiles)
                        && AtLeast(first.Incoming.DistanceToTargetNauticalMiles
                                - incomingProjection.DistanceToTargetNauticalMiles,
                            WaypointPassageProfile.ApproachProgressNauticalMiles));
            // Without an approach the attempt is not bumped, and the history is kept to build
            // evidence.
            if (start is null)
                return StateResult(state, currentPoint, retained, phase,
                    PassageDiagnostic.AwaitingApproach);
            phase = PassagePhase.Armed;
            approachStartTime = start.Observation.SimulatorTimeSeconds;
            // Arming seeds the reversal peak from the window, and the same sample can also produce
            // an encounter below.
            peak = approach.Max(point => point.Incoming.AlongTrackNauticalMiles);
        }

        // Uses the closest distance from the destination to the segment flown since the last
        // sample, so a fast pass between samples still counts.
        double selectedDistance = previousPoint is null
            ? incomingProjection.DistanceToTargetNauticalMiles
            : SphericalLegGeometry.DistanceToSegmentNauticalMiles(
                incoming.Destination.Coordinate, previousPoint.Position, current);
        var encounterDistance = state.ClosestEncounterNauticalMiles;
        var encounterTime = state.EncounterTime;
        if (phase == PassagePhase.Armed
            && AtMost(selectedDistance,
                WaypointPassageProfile.EncounterNauticalMiles))
        {
            phase = PassagePhase.Encountered;
            encounterDistance = selectedDistance;
            encounterTime = observation.SimulatorTimeSeconds;
        }
        // Still armed. StateResult keeps the approach start, path and peak but clears the
        // encounter fields.
        if (phase != PassagePhase.Encountered)
            return StateResult(state, currentPoint, retained, phase,
                PassageDiagnostic.Armed, approachStartTime, path, peak);
        encounterDistance = Math.Min(encounterDistance!.Value, selectedDistance);
        // Crossing the gate within 0.3 nm of the corridor latches for the rest of the attempt.
        bool crossed = state.CrossedGate || (previousPoint is not null
            && incomingGeometry.TryGateCrossingDistance(previousPoint.Position,
                    current, out double gateDistance)
            && AtMost(gateDistance,
                WaypointPassageProfile.CorridorNauticalMiles));
        PassagePath? departurePath = null;
        // Gate departure needs the crossing, the corridor, 0.05 nm past the destination and
        // incoming alignment. The exclusive-outgoing departure needs a qualifying turn, 0.35 nm
        // off the incoming track, 0.05 nm along the outgoing leg and outgoing alignment.
        if (crossed && incomingCorridor
            && AtLeast(incomingTrack,
                WaypointPassageProfile.GateMarginNauticalMiles)
            && Aligned(incomingMovement))
            departurePath = PassagePath.IncomingGate;
        else if (exclusiveOutgoing && exclusiveOutgoingCorridor
            && AtLeast(Math.Abs(incomingProjection.CrossTrackNauticalMiles),
                WaypointPassageProfile.OutgoingExclusivityNauticalMiles)
            && AtLeast(outgoingProjection!.Value.AlongTrackNauticalMiles,
                WaypointPassageProfile.GateMarginNauticalMiles)
            && Aligned(outgoingMovement))
            departurePath = PassagePath.ExclusiveOutgoing;
        // Either departure also requires receding by at least 0.02 nm beyond the closest encounter
        // and no closing since the last sample. For example, closest 0.10 nm and now 0.13 nm
        // passes.
        if (!(AtLeast(incomingProjection.DistanceToTargetNauticalMiles
                - encounterDistance!.Value,
            WaypointPassageProfile.RecedingNauticalMiles)
            && previousPoint is not null
            && AtLeast(incomingProjection.DistanceToTargetNauticalMiles,
                previousPoint.Incoming.DistanceToTargetNauticalMiles)))
            departurePath = null;

        // Departure timing restarts whenever the path changes, and a null path clears the saved
        // start.
        var departure = departurePath is null ? null
            : state.DeparturePath != departurePath ? currentPoint
                : state.DepartureStart ?? currentPoint;
        WaypointPassageProposal? proposal = null;
        // A proposal needs at least 1 s and 0.05 nm of progress on the same path since the
        // departure start. A start at 50 s at 5.06 nm and a sample at 51.2 s at 5.12 nm qualify.
        // The outgoing start sample always has a projection because that path required one.
        if (departure is not null && departurePath is { } requestedPath
            && observation.SimulatorTimeSeconds
                - departure.Observation.SimulatorTimeSeconds
                >= WaypointPassageProfile.DepartureMinimumSeconds)
        {
            double departureProgress = requestedPath == PassagePath.IncomingGate
                ? incomingProjection.AlongTrackNauticalMiles
                    - departure.Incoming.AlongTrackNauticalMiles
                : outgoingProjection!.Value.AlongTrackNauticalMiles
                    - departure.Outgoing!.Value.AlongTrackNauticalMiles;
            if (AtLeast(departureProgress,
                WaypointPassageProfile.DepartureProgressNauticalMiles))
                proposal = new WaypointPassageProposal(_planIdentity,
                    state.SelectedLegIndex, state.SelectedLegIndex + 1,
                    state.SelectionEpoch, state.Attempt,
                    observation.Sequence, observation.ContextEpoch, departurePath.Value,
                    state.SelectedLegIndex == _plan.Legs.Count - 1, encounterDistance.Value,
                    incomingTrack,
                    outgoingProjection?.AlongTrackNauticalMiles);
        }
        // Clearing history on a proposal leaves nothing from the passage to carry over.
        // OutgoingAmbiguous reports an aircraft inside both corridors with no departure yet.
        return new PassageEvaluation(new WaypointPassageState(_planIdentity,
            state.SelectedLegIndex, state.SelectionEpoch, state.Attempt,
            proposal is null ? phase : PassagePhase.Proposed,
            proposal is not null ? PassageDiagnostic.ProposalReady
                : departurePath is not null ? PassageDiagnostic.ConfirmingDeparture
                    : exclusiveOutgoingCorridor && incomingCorridor
                        ? PassageDiagnostic.OutgoingAmbiguous
                        : PassageDiagnostic.AwaitingDeparture,
            proposal is null ? Array.AsReadOnly(retained)
                : Array.Empty<PassageEvidenceSample>(),
            currentPoint, encounterDistance,
            encounterTime, crossed, departure, departurePath, proposal, approachStartTime,
            next, path, peak), proposal);
    }

    /// <summary>
    /// Throws for a null state, a state stamped with another plan's identity, or an invalid leg
    /// index.
    /// </summary>
    private void ValidateState(WaypointPassageState state)
    {
        ArgumentNullException.ThrowIfNull(state);
        if (state.PlanIdentity != _planIdentity)
            throw new ArgumentException("State belongs to another plan.", nameof(state));
        NavigationEngine.ValidateLegSelection(_plan, state.SelectedLegIndex);
    }

    /// <summary>
    /// Clears all encounter, departure and proposal data. The only history is the optional seed,
    /// which also becomes Previous.
    /// </summary>
    private WaypointPassageState Empty(int leg, long epoch, long attempt, PassageDiagnostic diagnostic,
        PassageEvidenceSample? seed = null, PassageOrdering? ordering = null)
        => new(_planIdentity, leg, epoch, attempt, PassagePhase.Unarmed, diagnostic,
            seed is null ? [] : [seed], seed, null, null, false, null, null, null,
            null, ordering, PassagePath.IncomingGate, null);

    /// <summary>
    /// Keeps the leg, epoch and already updated ordering, and increments the attempt with overflow
    /// checking, so any proposal from the new attempt carries a different attempt number.
    /// </summary>
    private PassageEvaluation Reset(WaypointPassageState state,
        PassageDiagnostic diagnostic, PassageEvidenceSample? seed = null)
        => new(Empty(state.SelectedLegIndex, state.SelectionEpoch,
            checked(state.Attempt + 1), diagnostic, seed, state.Ordering));

    /// <summary>
    /// Always clears the encounter, crossing, departure and proposal fields, which limits it to
    /// Unarmed or Armed outcomes.
    /// </summary>
    private static PassageEvaluation StateResult(WaypointPassageState state,
        PassageEvidenceSample sample, PassageEvidenceSample[] history,
        PassagePhase phase, PassageDiagnostic diagnostic,
        double? approachStartTime = null,
        PassagePath reversalPath = PassagePath.IncomingGate,
        double? reversalPeak = null)
        => new(new WaypointPassageState(state.PlanIdentity, state.SelectedLegIndex,
            state.SelectionEpoch, state.Attempt, phase, diagnostic,
            Array.AsReadOnly(history), sample, null, null, false, null, null,
            null, approachStartTime, state.Ordering, reversalPath, reversalPeak));

    /// <summary>
    /// Carries every field over except the ordering, and Previous when a new sample is given.
    /// </summary>
    private static WaypointPassageState Copy(WaypointPassageState state,
        PassageOrdering ordering, PassageEvidenceSample? previous = null)
        => new(state.PlanIdentity, state.SelectedLegIndex, state.SelectionEpoch,
            state.Attempt, state.Phase, state.Diagnostic, state.History,
            previous ?? state.Previous, state.ClosestEncounterNauticalMiles,
            state.EncounterTime, state.CrossedGate, state.DepartureStart,
            state.DeparturePath, state.Proposal, state.ApproachStartTime, ordering,
            state.ReversalPath, state.ReversalPeak);

    /// <summary>
    /// Infinite and NaN angles never count as aligned, and the limit is 45° plus a tiny tolerance.
    /// </summary>
    private static bool Aligned(double degrees)
        => double.IsFinite(degrees)
            && degrees <= WaypointPassageProfile.AlignmentDegrees
                + WaypointPassageProfile.AngleToleranceDegrees;

    /// <summary>
    /// Both helpers add the 1e-8 nm tolerance, so AtLeast(0.09999999995, 0.1) is true.
    /// </summary>
    private static bool AtLeast(double value, double threshold)
        => value >= threshold - WaypointPassageProfile.DistanceToleranceNauticalMiles;

    private static bool AtMost(double value, double threshold)
        => value <= threshold + WaypointPassageProfile.DistanceToleranceNauticalMiles;
}
