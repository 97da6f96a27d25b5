/*
 * Spherical-earth formulas on coordinates given in degrees. Distance uses the haversine formula
 * scaled by a fixed radius in nautical miles. Course is the initial great-circle bearing, reported
 * in degrees from true north.
 */
namespace CalveNex.NavCue.Core;

/// <summary>Spherical navigation geometry for straight-line route checks.</summary>
public static class NavigationGeometry
{
    internal const double EarthRadiusNauticalMiles = 3440.065;

    public static double GreatCircleDistanceNauticalMiles(GeoCoordinate origin, GeoCoordinate destination)
    {
        // Worked example: two points one degree of latitude apart on the same meridian give a =
        // sin²(0.5°), an angular distance of about 0.01745 rad, and 0.01745 × 3440.065 ≈ 60.04 nm.
        var latitude1 = ToRadians(origin.Latitude);
        var latitude2 = ToRadians(destination.Latitude);
        var deltaLatitude = latitude2 - latitude1;
        var deltaLongitude = ToRadians(destination.Longitude - origin.Longitude);

        var sinLatitude = Math.Sin(deltaLatitude / 2);
        var sinLongitude = Math.Sin(deltaLongitude / 2);
        var a = sinLatitude * sinLatitude +
                Math.Cos(latitude1) * Math.Cos(latitude2) * sinLongitude * sinLongitude;
        // Clamping sqrt(a) to 1 keeps Asin's argument in range when rounding pushes a slightly
        // above 1 for nearly antipodal points.
        var angularDistance = 2 * Math.Asin(Math.Min(1, Math.Sqrt(a)));

        return EarthRadiusNauticalMiles * angularDistance;
    }

    public static double InitialTrueCourseDegrees(GeoCoordinate origin, GeoCoordinate destination)
    {
        var latitude1 = ToRadians(origin.Latitude);
        var latitude2 = ToRadians(destination.Latitude);
        var deltaLongitude = ToRadians(destination.Longitude - origin.Longitude);

        var y = Math.Sin(deltaLongitude) * Math.Cos(latitude2);
        var x = Math.Cos(latitude1) * Math.Sin(latitude2) -
                Math.Sin(latitude1) * Math.Cos(latitude2) * Math.Cos(deltaLongitude);
        // Atan2 returns −180..180 degrees, and adding 360 then taking % 360 maps that onto 0..360.
        // For example, −90 becomes 270 and 90 stays 90.
        var bearing = ((Math.Atan2(y, x) * (180 / Math.PI)) + 360) % 360;
        return bearing == 360 ? 0 : bearing;
    }

    private static double ToRadians(double degrees) => degrees * (Math.PI / 180);
}
