/*
 * Turns a FlightPlan into a display snapshot. Waypoints and legs are numbered from 1, each leg
 * keeps its course and distance, and the total distance is the sum of the leg distances. The
 * import constructor also records the departure and destination airports, and all text is
 * formatted with the current culture.
 */
using System.Globalization;
using CalveNex.NavCue.Core;
using CalveNex.NavCue.FlightPlans;

namespace CalveNex.NavCue.App;

/// <summary>User-chosen route content and its source filename; no session, process, or other path metadata.</summary>
public sealed class PlanPreview
{
    public PlanPreview(FlightPlan plan, string fileName)
    {
        ArgumentNullException.ThrowIfNull(plan);
        FlightPlan = plan;
        FileName = fileName;
        // Read-only wrappers over freshly built arrays, so consumers cannot change the lists.
        Waypoints = Array.AsReadOnly(plan.Waypoints.Select((waypoint, index) => new PreviewWaypoint(index + 1, waypoint.Identifier)).ToArray());
        Legs = Array.AsReadOnly(plan.Legs.Select((leg, index) => new PreviewLeg(
            index + 1, leg.Origin.Identifier, leg.Destination.Identifier,
            leg.InitialTrueCourseDegrees, leg.DistanceNauticalMiles)).ToArray());
        TotalDistanceNauticalMiles = Legs.Sum(leg => leg.DistanceNauticalMiles);
    }

    internal PlanPreview(PlnImportResult import, string fileName) : this(import.FlightPlan, fileName)
    {
        DepartureAirport = import.Departure;
        DestinationAirport = import.Destination;
    }

    public FlightPlan FlightPlan { get; }
    public string FileName { get; }
    public PlnAirport? DepartureAirport { get; }
    public PlnAirport? DestinationAirport { get; }
    public IReadOnlyList<PreviewWaypoint> Waypoints { get; }
    public IReadOnlyList<PreviewLeg> Legs { get; }
    /// <summary>
    /// Start and end both need at least one waypoint; with exactly one, they are the same
    /// identifier.
    /// </summary>
    public string StartIdentifier => Waypoints[0].Identifier;
    public string EndIdentifier => Waypoints[^1].Identifier;
    public double TotalDistanceNauticalMiles { get; }
    public string TotalDistanceText => TotalDistanceNauticalMiles.ToString("F2", CultureInfo.CurrentCulture) + " NM";
    public string RouteCountText => $"{Waypoints.Count} waypoints · {Legs.Count} consecutive legs";
}

public sealed record PreviewWaypoint(int Number, string Identifier);

public sealed record PreviewLeg(int Number, string OriginIdentifier, string DestinationIdentifier,
    double TrueCourseDegrees, double DistanceNauticalMiles)
{
    /// <summary>
    /// Rounding before the modulo folds values near 360 to zero: 359.96 rounds to 360.0 and prints
    /// as 000.0°.
    /// </summary>
    public string CourseText => (Math.Round(TrueCourseDegrees, 1) % 360.0).ToString("000.0", CultureInfo.CurrentCulture) + "°";
    public string DistanceText => DistanceNauticalMiles.ToString("F2", CultureInfo.CurrentCulture) + " NM";
}
