/*
 * Immutable result of one engine evaluation. It stores the leg selection and distance and copies
 * the receipt time, heading, ground track and ground speed out of the snapshot at construction.
 * Waypoints and courses are derived from the stored legs on each read.
 */
namespace CalveNex.NavCue.Core;

public sealed record NavigationEvaluation
{
    internal NavigationEvaluation(
        int activeLegIndex,
        FlightPlanLeg activeLeg,
        FlightPlanLeg? nextLeg,
        double distanceToTargetNauticalMiles,
        SimulatorSnapshot snapshot)
    {
        ActiveLegIndex = activeLegIndex;
        ActiveLeg = activeLeg;
        NextLeg = nextLeg;
        DistanceToTargetNauticalMiles = distanceToTargetNauticalMiles;
        // Only these four snapshot values are kept, and the record holds no reference to the
        // snapshot itself.
        SnapshotReceivedAtUtc = snapshot.ReceivedAtUtc;
        AircraftTrueHeadingDegrees = snapshot.HeadingTrueDegrees;
        AircraftTrueGroundTrackDegrees = snapshot.GroundTrackTrueDegrees;
        AircraftGroundSpeedKnots = snapshot.GroundSpeedKnots;
    }

    public int ActiveLegIndex { get; }

    /// <summary>Canonical source leg.</summary>
    public FlightPlanLeg ActiveLeg { get; }

    public FlightPlanLeg? NextLeg { get; }

    public FlightPlanWaypoint LegStartWaypoint => ActiveLeg.Origin;

    public FlightPlanWaypoint TargetWaypoint => ActiveLeg.Destination;

    /// <summary>
    /// This is the course at the leg's origin. On a great circle the course changes along the way,
    /// so it is not the course to fly from the current position.
    /// </summary>
    public double PlannedLegTrueCourseDegrees => ActiveLeg.InitialTrueCourseDegrees;

    public double DistanceToTargetNauticalMiles { get; }

    /// <summary>
    /// Null whenever NextLeg is null, which is the case on the final leg of the plan.
    /// </summary>
    public double? NextLegTrueCourseDegrees => NextLeg?.InitialTrueCourseDegrees;

    public DateTimeOffset SnapshotReceivedAtUtc { get; }

    public double AircraftTrueHeadingDegrees { get; }

    public double AircraftTrueGroundTrackDegrees { get; }

    public double AircraftGroundSpeedKnots { get; }
}
