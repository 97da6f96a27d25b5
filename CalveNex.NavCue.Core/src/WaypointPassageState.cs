namespace CalveNex.NavCue.Core;

/// <summary>
/// Besides the plan, leg and target indices, the proposal carries the selection epoch, attempt,
/// sequence and context epoch, which tie it to the selection and ordering that produced it; the
/// outgoing progress is nullable, unlike the other two distances.
/// </summary>
public sealed record WaypointPassageProposal(
    string PlanIdentity,
    int SelectedLegIndex,
    int TargetWaypointIndex,
    long SelectionEpoch,
    long Attempt,
    long Sequence,
    long ContextEpoch,
    PassagePath Path,
    bool IsFinalTarget,
    double ClosestEncounterNauticalMiles,
    double IncomingGateNauticalMiles,
    double? OutgoingProgressNauticalMiles);

/// <summary>
/// Immutable: each property is get-only and set once in the constructor, so new passage progress
/// means building a new instance.
/// </summary>
public sealed class WaypointPassageState
{
    /// <summary>
    /// Internal, so only code in this assembly creates states; the optional parameters let a caller
    /// leave every tracking value unset.
    /// </summary>
    internal WaypointPassageState(
        string planIdentity,
        int selectedLegIndex,
        long selectionEpoch,
        long attempt,
        PassagePhase phase,
        PassageDiagnostic diagnostic,
        IReadOnlyList<PassageEvidenceSample> history,
        PassageEvidenceSample? previous,
        double? encounterMinimum = null,
        double? encounterTime = null,
        bool crossedGate = false,
        PassageEvidenceSample? departureStart = null,
        PassagePath? departurePath = null,
        WaypointPassageProposal? proposal = null,
        double? approachStartTime = null,
        PassageOrdering? ordering = null,
        PassagePath reversalPath = PassagePath.IncomingGate,
        double? reversalPeak = null)
    {
        this.PlanIdentity = planIdentity;
        this.SelectedLegIndex = selectedLegIndex;
        this.SelectionEpoch = selectionEpoch;
        this.Attempt = attempt;
        this.Phase = phase;
        this.Diagnostic = diagnostic;
        this.History = history;
        this.Previous = previous;
        // The encounterMinimum argument surfaces publicly as ClosestEncounterNauticalMiles.
        this.ClosestEncounterNauticalMiles = encounterMinimum;
        this.EncounterTime = encounterTime;
        this.CrossedGate = crossedGate;
        this.DepartureStart = departureStart;
        this.DeparturePath = departurePath;
        this.Proposal = proposal;
        this.ApproachStartTime = approachStartTime;
        this.Ordering = ordering;
        // Falls back to IncomingGate when omitted, so unlike the other tracking values it is never
        // null.
        this.ReversalPath = reversalPath;
        this.ReversalPeak = reversalPeak;
    }

    public string PlanIdentity { get; }
    public int SelectedLegIndex { get; }
    public long SelectionEpoch { get; }
    public long Attempt { get; }
    public PassagePhase Phase { get; }
    public PassageDiagnostic Diagnostic { get; }
    /// <summary>
    /// Derived rather than stored, so it always matches History's length.
    /// </summary>
    public int EvidenceSampleCount => this.History.Count;
    public double? ClosestEncounterNauticalMiles { get; }
    public WaypointPassageProposal? Proposal { get; }

    /// <summary>
    /// These internal members stay hidden outside the assembly; only the summary above is public.
    /// </summary>
    internal IReadOnlyList<PassageEvidenceSample> History { get; }
    internal PassageEvidenceSample? Previous { get; }
    internal double? EncounterTime { get; }
    internal bool CrossedGate { get; }
    internal PassageEvidenceSample? DepartureStart { get; }
    internal PassagePath? DeparturePath { get; }
    internal double? ApproachStartTime { get; }
    internal PassageOrdering? Ordering { get; }
    internal PassagePath ReversalPath { get; }
    internal double? ReversalPeak { get; }
}

/// <summary>
/// NewProposal defaults to null, so an evaluation without a proposal carries only the state.
/// </summary>
public sealed record PassageEvaluation(
    WaypointPassageState State,
    WaypointPassageProposal? NewProposal = null);

internal sealed record PassageEvidenceSample(
    PassageObservation Observation,
    GeoCoordinate Position,
    LegProjection Incoming,
    LegProjection? Outgoing);

/// <summary>
/// Keeps both the receipt time and the simulator time beside the epoch and sequence.
/// </summary>
internal sealed record PassageOrdering(
    long ContextEpoch,
    long Sequence,
    TimeSpan ReceiptTime,
    double SimulatorTimeSeconds);
