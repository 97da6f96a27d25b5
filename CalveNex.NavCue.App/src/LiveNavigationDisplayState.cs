/*
 * Immutable view model for the live navigation display. It combines connection flags, the latest
 * simulator snapshot, computed guidance, the selected plan leg and the host gate into one
 * presentation state. That state gates every formatted text property. Fresh, consistent guidance
 * shows real values. An FSUIPC7 advisory sample fills in reported position values, and supplies a
 * computed distance only when the advisory route is fully bound. Missing values are rendered as an
 * em dash by the two private formatting helpers.
 */
using System;
using CalveNex.NavCue.Core;
using CalveNex.NavCue.Fsuipc7;

namespace CalveNex.NavCue.App;

public sealed record LiveNavigationDisplayState(
    string Status,
    bool CanConnect,
    bool CanDisconnect,
    SimulatorSnapshot? Snapshot,
    NavigationEvaluation? Guidance,
    FlightPlanLeg? SelectedLeg,
    PassageBinding? Binding,
    LiveNavigationHostGate? HostGate,
    string Error)
{
    /// <summary>FSUIPC7 advisory verification status displayed in the observation strip.</summary>
    internal const string AdvisoryStatus = "FSUIPC7 ADVISORY — SOURCE AGE UNKNOWN";

    public FlightPlan? Plan { get; init; }

    /// <summary>
    /// Zero-based index into Plan.Legs; PresentationState and HasAdvisoryRoute both range-check it
    /// before indexing.
    /// </summary>
    public int? SelectedLegIndex { get; init; }

    public bool CanSelectNextLeg { get; init; }

    public bool CanSelectPreviousLeg { get; init; }

    /// <summary>
    /// Compared in HasSameLegSelection and required to have a value before the advisory route is
    /// considered usable.
    /// </summary>
    internal long? SelectedLegActivation
    {
        get;
        init;
    }

    internal Fsuipc7AdvisorySample? AdvisorySample { get; init; }

    /// <summary>
    /// Plan is compared by reference, so a plan that is loaded again with identical content still
    /// counts as a different selection; Binding uses the == operator of its type.
    /// </summary>
    internal bool HasSameLegSelection(LiveNavigationDisplayState other) =>
        ReferenceEquals(Plan, other.Plan)
        && Binding == other.Binding
        && SelectedLegIndex == other.SelectedLegIndex
        && SelectedLegActivation == other.SelectedLegActivation;

    /// <summary>
    /// Defaults to Unavailable, so a state built without setting this property reports UNAVAILABLE
    /// whatever else it holds.
    /// </summary>
    public TelemetryPresentationState TelemetryPresentation { get; init; } = TelemetryPresentationState.Unavailable;

    public bool IsSynchronizing { get; init; }

    public bool IsTelemetryFresh => TelemetryPresentation == TelemetryPresentationState.Fresh;

    /// <summary>
    /// Fresh telemetry yields Ready only when guidance is consistent with the selection: same leg
    /// instance, same index, and computed from the current snapshot's receive time. Any mismatch
    /// falls through to NoGuidance. Advisory telemetry without a sample falls through to NoPlan or
    /// NoGuidance.
    /// </summary>
    public NavigationPresentationState PresentationState
    {
        get
        {
            // Checks run in order and the first match wins. Unavailable and Disconnecting override
            // everything, and a Faulted or ReplacementRequired host gate masks every later
            // telemetry state as Unavailable.
            return TelemetryPresentation switch
            {
                TelemetryPresentationState.Unavailable => NavigationPresentationState.Unavailable,
                TelemetryPresentationState.Disconnecting => NavigationPresentationState.Disconnecting,
                _ when HostGate is LiveNavigationHostGate.Faulted or LiveNavigationHostGate.ReplacementRequired => NavigationPresentationState.Unavailable,
                TelemetryPresentationState.Connecting => NavigationPresentationState.Connecting,
                TelemetryPresentationState.Waiting => NavigationPresentationState.Waiting,
                TelemetryPresentationState.Stale => NavigationPresentationState.Stale,
                TelemetryPresentationState.Retrying => NavigationPresentationState.Retrying,
                TelemetryPresentationState.Updating => NavigationPresentationState.Updating,
                TelemetryPresentationState.Requested => NavigationPresentationState.Requested,
                _ when IsSynchronizing => NavigationPresentationState.Synchronizing,
                TelemetryPresentationState.Advisory when AdvisorySample is not null =>
                    NavigationPresentationState.Advisory,
                _ when Plan is null => NavigationPresentationState.NoPlan,
                TelemetryPresentationState.Offline => NavigationPresentationState.Offline,
                TelemetryPresentationState.Fresh when Plan is { } plan
                    && Snapshot is not null
                    && Guidance is not null
                    && SelectedLegIndex is int selectedIndex
                    && selectedIndex >= 0
                    && selectedIndex < plan.Legs.Count
                    && ReferenceEquals(SelectedLeg, plan.Legs[selectedIndex])
                    && ReferenceEquals(Guidance.ActiveLeg, SelectedLeg)
                    && Guidance.ActiveLegIndex == selectedIndex
                    && Guidance.SnapshotReceivedAtUtc == Snapshot.ReceivedAtUtc =>
                    NavigationPresentationState.Ready,
                _ => NavigationPresentationState.NoGuidance
            };
        }
    }

    public bool IsNavigationReady => PresentationState == NavigationPresentationState.Ready;

    public bool IsAdvisory => PresentationState == NavigationPresentationState.Advisory;

    /// <summary>
    /// Null outside the Advisory state, so a retained sample never feeds position texts while
    /// another state is shown.
    /// </summary>
    private Fsuipc7Candidate? AdvisoryValues => IsAdvisory ? AdvisorySample?.Reported : null;

    /// <summary>
    /// The advisory route needs the CompatibilityInhibited host gate, a passage binding, a recorded leg
    /// activation and an in-range selected leg. Without all of them, advisory distance and next
    /// course stay blank.
    /// </summary>
    private bool HasAdvisoryRoute => IsAdvisory
        && HostGate == LiveNavigationHostGate.CompatibilityInhibited
        && Binding is not null
        && SelectedLegActivation.HasValue
        && Plan is { } advisoryPlan
        && SelectedLegIndex is int advisoryIndex
        && advisoryIndex >= 0
        && advisoryIndex < advisoryPlan.Legs.Count
        && ReferenceEquals(SelectedLeg, advisoryPlan.Legs[advisoryIndex]);

    /// <summary>
    /// Great-circle distance from the reported advisory position to the selected leg's destination.
    /// Dereferencing SelectedLeg relies on HasAdvisoryRoute having matched it to the plan's leg.
    /// </summary>
    private double? AdvisoryDistance => HasAdvisoryRoute && AdvisoryValues is { } values
        ? NavigationGeometry.GreatCircleDistanceNauticalMiles(
            new GeoCoordinate(values.LatitudeDegrees, values.LongitudeDegrees),
            SelectedLeg!.Destination.Coordinate)
        : null;

    /// <summary>
    /// Unavailable and any state not listed here fall to the default "UNAVAILABLE".
    /// </summary>
    public string PresentationStatusText => PresentationState switch
    {
        NavigationPresentationState.NoPlan => "NO PLN",
        NavigationPresentationState.Connecting => "CONNECTING",
        NavigationPresentationState.Waiting => "WAITING",
        NavigationPresentationState.Ready => "FRESH",
        NavigationPresentationState.Advisory => "ADVISORY",
        NavigationPresentationState.NoGuidance => "NO NAV",
        NavigationPresentationState.Stale => "STALE",
        NavigationPresentationState.Offline => "OFFLINE",
        NavigationPresentationState.Retrying => "RETRYING",
        NavigationPresentationState.Disconnecting => "DISCONNECTING",
        NavigationPresentationState.Updating => "UPDATING",
        NavigationPresentationState.Requested => "REQUESTED",
        NavigationPresentationState.Synchronizing => "SYNC",
        _ => "UNAVAILABLE"
    };
    /// <summary>
    /// The snapshot value is preferred, and the advisory value is used when the snapshot supplies
    /// none; the same pattern applies to the next four position texts.
    /// </summary>
    public string LatitudeText => Number(Snapshot?.LatitudeDegrees ?? AdvisoryValues?.LatitudeDegrees, "F5", "°");
    public string LongitudeText => Number(Snapshot?.LongitudeDegrees ?? AdvisoryValues?.LongitudeDegrees, "F5", "°");
    public string AltitudeText => Number(Snapshot?.AltitudeMslFeet ?? AdvisoryValues?.AltitudeMslFeet, "F0", " ft");
    public string HeadingText => Course(Snapshot?.HeadingTrueDegrees ?? AdvisoryValues?.HeadingTrueDegrees);
    /// <summary>
    /// Has no advisory fallback, which is consistent with ReceiptNote saying ground track is
    /// omitted.
    /// </summary>
    public string TrackText => Course(Snapshot?.GroundTrackTrueDegrees);
    public string SpeedText => Number(Snapshot?.GroundSpeedKnots ?? AdvisoryValues?.GroundSpeedKnots, "F1", " kt");
    /// <summary>
    /// Compact texts show a dash unless the state is Ready or Advisory, even when a snapshot is
    /// present.
    /// </summary>
    public string CompactSpeedText => IsNavigationReady || IsAdvisory ? SpeedText : "—";
    public string CompactAltitudeText => IsNavigationReady || IsAdvisory ? AltitudeText : "—";
    /// <summary>
    /// Ready uses the guidance distance; otherwise AdvisoryDistance, which is null outside a usable
    /// advisory route.
    /// </summary>
    public string DistanceText => Number(IsNavigationReady ? Guidance?.DistanceToTargetNauticalMiles : AdvisoryDistance, "F2", " NM");
    /// <summary>
    /// Leg numbering is one-based for display, so index 0 is shown as "Leg 1".
    /// </summary>
    public string LegText => SelectedLeg is null
        ? "No PLN loaded"
        : $"Leg {SelectedLegIndex + 1} · manual selection · automatic passage off";
    public string TargetText => SelectedLeg?.Destination.Identifier ?? "—";
    public string CourseText => Course(SelectedLeg?.InitialTrueCourseDegrees);
    /// <summary>
    /// Outside Ready, the next leg's planned course is used only on an advisory route. On the last
    /// leg, for example index 2 of 3 legs, 3 &lt; 3 fails and a dash is shown.
    /// </summary>
    public string NextCourseText => Course(IsNavigationReady
        ? Guidance?.NextLegTrueCourseDegrees
        : HasAdvisoryRoute && SelectedLegIndex!.Value + 1 < Plan!.Legs.Count
            ? Plan.Legs[SelectedLegIndex.Value + 1].InitialTrueCourseDegrees
            : null);
    /// <summary>
    /// Synchronizing is checked before the leg check, so it wins even with no leg selected; the
    /// advisory wording comes before the ready wording.
    /// </summary>
    public string GuidanceStatus => PresentationState switch
    {
        NavigationPresentationState.Synchronizing =>
            "SYNC · Route preview and live navigation are synchronizing. Live values are unavailable.",
        _ when SelectedLeg is null => "Open a PLN for navigation to its first target.",
        _ when HasAdvisoryRoute => "Advisory distance uses reported position. CRS and NEXT are planned true courses.",
        _ when IsNavigationReady => "Distance uses reported aircraft position. CRS and NEXT are planned true courses.",
        _ => "Live navigation unavailable. Planned route remains available below.",
    };
    public string ReceiptNote => "FSUIPC7 source age is unknown. Timing between fields is unverified. Ground track is omitted.";
    /// <summary>
    /// Formats with the current culture, so the decimal separator follows the user's locale.
    /// </summary>
    private static string Number(double? value, string format, string unit) => value is null ? "—" : $"{value.Value.ToString(format,System.Globalization.CultureInfo.CurrentCulture)}{unit}";
    /// <summary>
    /// Rounds to one decimal before the modulo so that, for example, 359.96 becomes 360.0 and wraps
    /// to "000.0°" rather than displaying 360.0.
    /// </summary>
    private static string Course(double? value) => value is null ? "—" : $"{(Math.Round(value.Value,1)%360).ToString("000.0",System.Globalization.CultureInfo.CurrentCulture)}°";
}
