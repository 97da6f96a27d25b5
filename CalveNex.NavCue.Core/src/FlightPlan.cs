using System.Collections.ObjectModel;

namespace CalveNex.NavCue.Core;

/// <summary>
/// A route composed of two or more sequenced waypoints.
/// </summary>
public sealed class FlightPlan
{
    private readonly ReadOnlyCollection<FlightPlanWaypoint> _waypoints;
    private readonly ReadOnlyCollection<FlightPlanLeg> _legs;

    /// <summary>
    /// Creates a flight plan from an ordered departure-to-destination waypoint sequence.
    /// </summary>
    /// <param name="waypoints">Ordered waypoints, including departure and destination. At least two are required.</param>
    public FlightPlan(IEnumerable<FlightPlanWaypoint> waypoints)
    {
        ArgumentNullException.ThrowIfNull(waypoints);

        // Materialize once so the count check, null scan and leg building all see the same items,
        // even if the source is lazy or changes between enumerations.
        var waypointItems = waypoints.ToArray();
        // Two is the minimum because one leg needs an origin and a destination; this also keeps
        // Departure and Destination from indexing an empty array.
        if (waypointItems.Length < 2)
        {
            throw new ArgumentException("A flight plan requires at least a departure and a destination.", nameof(waypoints));
        }

        // Checked before building legs so the caller gets one argument error for the whole
        // sequence rather than a null error from a single leg.
        if (waypointItems.Any(static waypoint => waypoint is null))
        {
            throw new ArgumentException("Waypoints cannot contain null values.", nameof(waypoints));
        }

        // N waypoints give N - 1 legs; for example, four waypoints A, B, C, D give the legs A-B,
        // B-C and C-D.
        var legItems = new FlightPlanLeg[waypointItems.Length - 1];
        for (var index = 0; index < legItems.Length; index++)
        {
            // Leg i always joins waypoint i to waypoint i + 1, so leg order matches waypoint order
            // and consecutive legs share their joining waypoint.
            legItems[index] = new FlightPlanLeg(waypointItems[index], waypointItems[index + 1]);
        }

        // The read-only wrappers stop callers from casting back and changing items; the arrays are
        // private copies made here, so the plan cannot change after construction.
        _waypoints = Array.AsReadOnly(waypointItems);
        _legs = Array.AsReadOnly(legItems);
    }

    /// <summary>
    /// Ordered waypoint sequence known from the departure to the destination.
    /// </summary>
    public IReadOnlyList<FlightPlanWaypoint> Waypoints => _waypoints;

    /// <summary>
    /// First known waypoint in the sequence.
    /// </summary>
    public FlightPlanWaypoint Departure => _waypoints[0];

    /// <summary>
    /// Last known waypoint in the sequence.
    /// </summary>
    public FlightPlanWaypoint Destination => _waypoints[^1];

    /// <summary>
    /// Adjacent waypoint pairs forming the sequenced route.
    /// </summary>
    public IReadOnlyList<FlightPlanLeg> Legs => _legs;
}

/// <summary>
/// An ordered route segment between adjacent waypoints.
/// </summary>
public sealed record FlightPlanLeg
{
    /// <summary>
    /// Creates a leg between the specified start and end waypoints.
    /// </summary>
    /// <param name="origin">Leg start waypoint.</param>
    /// <param name="destination">Leg end waypoint.</param>
    public FlightPlanLeg(FlightPlanWaypoint origin, FlightPlanWaypoint destination)
    {
        // Leg construction is public, so it checks for null itself and does not rely on FlightPlan
        // having checked already.
        Origin = origin ?? throw new ArgumentNullException(nameof(origin));
        Destination = destination ?? throw new ArgumentNullException(nameof(destination));
    }

    /// <summary>
    /// Upstream waypoint in the sequence.
    /// </summary>
    public FlightPlanWaypoint Origin { get; }

    /// <summary>
    /// Downstream waypoint in the sequence.
    /// </summary>
    public FlightPlanWaypoint Destination { get; }

    /// <summary>
    /// Spherical great-circle leg distance in international nautical miles.
    /// </summary>
    public double DistanceNauticalMiles =>
        NavigationGeometry.GreatCircleDistanceNauticalMiles(Origin.Coordinate, Destination.Coordinate);

    /// <summary>
    /// Initial true course from origin to destination in degrees.
    /// </summary>
    public double InitialTrueCourseDegrees =>
        NavigationGeometry.InitialTrueCourseDegrees(Origin.Coordinate, Destination.Coordinate);
}

/// <summary>
/// A named navigation reference known to flight-plan logic.
/// </summary>
public sealed record FlightPlanWaypoint
{
    /// <summary>
    /// Creates a flight-plan waypoint.
    /// </summary>
    /// <param name="identifier">Required stable waypoint identifier.</param>
    /// <param name="coordinate">Required geographic coordinate.</param>
    /// <param name="altitudeFeet">Optional expected waypoint altitude in feet.</param>
    /// <param name="type">Optional waypoint type, such as airport, VOR, or fix.</param>
    /// <param name="name">Optional human-readable waypoint name.</param>
    public FlightPlanWaypoint(
        string identifier,
        GeoCoordinate coordinate,
        double? altitudeFeet = null,
        string? type = null,
        string? name = null)
    {
        // Whitespace-only identifiers are rejected before trimming, so a stored identifier is
        // never empty.
        if (string.IsNullOrWhiteSpace(identifier))
        {
            throw new ArgumentException("A waypoint identifier is required.", nameof(identifier));
        }

        // Null altitude is allowed, but NaN and infinity are not, so any present value can be used
        // in arithmetic.
        if (altitudeFeet is { } value && !double.IsFinite(value))
        {
            throw new ArgumentOutOfRangeException(nameof(altitudeFeet), altitudeFeet, "Altitude must be finite when present.");
        }

        Identifier = identifier.Trim();
        Coordinate = coordinate;
        AltitudeFeet = altitudeFeet;
        Type = NormalizeOptional(type);
        Name = NormalizeOptional(name);
    }

    /// <summary>
    /// Stable waypoint identifier.
    /// </summary>
    public string Identifier { get; }

    /// <summary>
    /// Geographic coordinate for the waypoint.
    /// </summary>
    public GeoCoordinate Coordinate { get; }

    /// <summary>
    /// Optional expected waypoint altitude in feet.
    /// </summary>
    public double? AltitudeFeet { get; }

    /// <summary>
    /// Optional waypoint type, such as airport, VOR, or fix.
    /// </summary>
    public string? Type { get; }

    /// <summary>
    /// Optional human-readable waypoint name.
    /// </summary>
    public string? Name { get; }

    /// <summary>
    /// Blank optional text is stored as null, so callers only need to check for null, not for empty
    /// strings.
    /// </summary>
    private static string? NormalizeOptional(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
