/*
 * Models one great-circle leg on a sphere of Earth radius, working on unit 3D vectors built from
 * latitude and longitude. TryCreate refuses degenerate legs and precomputes the leg-plane normal
 * and the travel tangent at the origin. TryProject resolves a position into along-track, signed
 * cross-track and remaining distance. TryGateCrossingDistance uses that projection to detect a
 * step crossing the plane through the target perpendicular to the leg.
 */
namespace CalveNex.NavCue.Core;

public sealed class SphericalLegGeometry
{
    private const double Radius = NavigationGeometry.EarthRadiusNauticalMiles;
    /// <summary>
    /// Points within this margin of π apart have no unique great circle, so legs and projections
    /// that close to antipodal are refused.
    /// </summary>
    private const double AntipodalLimitRadians = 1.0000029069218168E-06;

    private readonly Vector _origin;
    private readonly Vector _target;
    private readonly Vector _normal;
    private readonly Vector _tangent;

    private SphericalLegGeometry(Vector origin, Vector target, Vector normal, double angle)
    {
        _origin = origin;
        _target = target;
        _normal = normal;
        // Unit direction of travel at the origin, used as TryProject's x axis.
        _tangent = normal.Cross(origin);
        LengthNauticalMiles = angle * Radius;
    }

    public double LengthNauticalMiles { get; }

    public static bool TryCreate(GeoCoordinate origin, GeoCoordinate target, out SphericalLegGeometry geometry)
    {
        Vector originVector = Vector.From(origin);
        Vector targetVector = Vector.From(target);
        double angle = Angle(originVector, targetVector);
        Vector normal = originVector.Cross(targetVector);
        geometry = null!;
        // A near-zero cross product means the endpoints coincide or are opposite, leaving the leg
        // plane undefined.
        if (normal.Length < 1e-12 || Math.PI - angle <= AntipodalLimitRadians) return false;
        geometry = new SphericalLegGeometry(originVector, targetVector, normal.Unit(), angle);
        return true;
    }

    public bool TryProject(GeoCoordinate coordinate, out LegProjection projection)
    {
        Vector point = Vector.From(coordinate);
        // Along-track is atan2(x, y) from the origin toward the target; it is negative behind the
        // origin, and halfway along a 10 nm leg it gives 5 nm.
        double x = point.Dot(_tangent), y = point.Dot(_origin);
        projection = default;
        // A point on the leg's pole has no defined along-track angle.
        if (Math.Sqrt(x * x + y * y) < 1e-12) return false;
        double angle = Math.Atan2(x, y);
        if (Math.PI - Math.Abs(angle) <= AntipodalLimitRadians) return false;
        // Cross-track is positive on the normal's side, which is left of the direction of travel.
        projection = new(
            angle * Radius,
            Math.Asin(Math.Clamp(point.Dot(_normal), -1d, 1d)) * Radius,
            Angle(point, _target) * Radius);
        return true;
    }

    public double MovementAlignmentDegrees(GeoCoordinate from, GeoCoordinate to)
    {
        Vector origin = Vector.From(from), target = Vector.From(to);
        // The result is the angle between the step's direction and the leg's direction at the same
        // point, and 0 means moving parallel to the leg.
        Vector motion = origin.Cross(target).Cross(origin), expected = _normal.Cross(origin);
        if (motion.Length < 1e-12 || expected.Length < 1e-12) return double.NaN;
        return Math.Acos(Math.Clamp(motion.Unit().Dot(expected.Unit()), -1d, 1d)) * 180d / Math.PI;
    }

    public double TurnAngleDegrees(SphericalLegGeometry outgoing)
    {
        // Compares the travel directions at this leg's target, so the outgoing leg is expected to
        // pass through it; 0 means straight on and 180 means reversal.
        Vector incoming = _normal.Cross(_target).Unit();
        return Math.Acos(Math.Clamp(incoming.Dot(outgoing._normal.Cross(_target).Unit()), -1d, 1d)) * 180d / Math.PI;
    }

    public bool TryGateCrossingDistance(GeoCoordinate from, GeoCoordinate to, out double distance)
    {
        distance = double.NaN;
        // A crossing needs the step to start before the target's along-track position and end at
        // or past it.
        if (!TryProject(from, out LegProjection before) || !TryProject(to, out LegProjection after)
            || before.AlongTrackNauticalMiles >= LengthNauticalMiles || after.AlongTrackNauticalMiles < LengthNauticalMiles - 1e-8)
            return false;

        Vector start = Vector.From(from), end = Vector.From(to);
        // The step's circle meets the perpendicular gate circle at two antipodal points.
        Vector hit = start.Cross(end).Cross(_normal.Cross(_target));
        if (hit.Length < 1e-12) return false;
        Vector candidate = hit.Unit();
        // Keep whichever candidate lies between from and to.
        if (!OnSegment(candidate, start, end)) candidate *= -1d;
        if (!OnSegment(candidate, start, end)) return false;

        distance = Angle(candidate, _target) * Radius;
        return true;
    }

    public static double DistanceToSegmentNauticalMiles(GeoCoordinate target, GeoCoordinate start, GeoCoordinate end)
    {
        Vector point = Vector.From(target), a = Vector.From(start), b = Vector.From(end);
        // The interior foot point replaces the nearer endpoint only when it lies on the arc.
        double best = Math.Min(Angle(point, a), Angle(point, b));
        Vector arc = a.Cross(b);
        if (arc.Length < 1e-12 || Math.PI - Angle(a, b) <= AntipodalLimitRadians) return best * Radius;

        Vector normal = arc.Unit();
        Vector closest = point - normal * point.Dot(normal);
        if (closest.Length >= 1e-12 && OnSegment(closest.Unit(), a, b)) best = Math.Min(best, Angle(point, closest.Unit()));
        return best * Radius;
    }

    /// <summary>
    /// True when p lies on the shorter arc from a to b.
    /// </summary>
    private static bool OnSegment(Vector p, Vector a, Vector b) => Angle(a, p) + Angle(p, b) <= Angle(a, b) + 1e-10;
    /// <summary>
    /// atan2 of sine and cosine stays accurate near 0 and π.
    /// </summary>
    private static double Angle(Vector a, Vector b) => Math.Atan2(a.Cross(b).Length, a.Dot(b));

    private readonly record struct Vector(double X, double Y, double Z)
    {
        public double Length => Math.Sqrt(Dot(this));
        public Vector Unit() => this * (1d / Length);
        public double Dot(Vector other) => X * other.X + Y * other.Y + Z * other.Z;
        public Vector Cross(Vector other) => new(Y * other.Z - Z * other.Y, Z * other.X - X * other.Z, X * other.Y - Y * other.X);
        public static Vector operator *(Vector v, double scale) => new(v.X * scale, v.Y * scale, v.Z * scale);
        public static Vector operator -(Vector a, Vector b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);

        public static Vector From(GeoCoordinate coordinate)
        {
            double lat = coordinate.Latitude * Math.PI / 180d;
            double lon = coordinate.Longitude * Math.PI / 180d;
            return new(Math.Cos(lat) * Math.Cos(lon), Math.Cos(lat) * Math.Sin(lon), Math.Sin(lat));
        }
    }
}

public readonly record struct LegProjection(
    double AlongTrackNauticalMiles,
    double CrossTrackNauticalMiles,
    double DistanceToTargetNauticalMiles);
