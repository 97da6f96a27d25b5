namespace CalveNex.NavCue.Core;

/// <summary>
/// A geographic coordinate in decimal degrees.
/// </summary>
public readonly record struct GeoCoordinate : IEquatable<GeoCoordinate>
{
    /// <summary>
    /// Creates a geographic coordinate.
    /// </summary>
    /// <param name="latitude">Finite latitude between -90 and 90 degrees.</param>
    /// <param name="longitude">Finite longitude between -180 and 180 degrees.</param>
    public GeoCoordinate(double latitude, double longitude)
    {
        // The range pattern alone does not reject NaN, because every comparison with NaN is false,
        // so finiteness is checked explicitly. Both poles, ±90, are accepted.
        if (!double.IsFinite(latitude) || latitude is < -90D or > 90D)
        {
            throw new ArgumentOutOfRangeException(nameof(latitude), latitude, "Latitude must be a finite value between -90 and 90 degrees.");
        }

        // Both -180 and 180 are accepted, so one meridian has two representations, and record
        // equality treats them as different coordinates.
        if (!double.IsFinite(longitude) || longitude is < -180D or > 180D)
        {
            throw new ArgumentOutOfRangeException(nameof(longitude), longitude, "Longitude must be a finite value between -180 and 180 degrees.");
        }

        Latitude = latitude;
        Longitude = longitude;
    }

    /// <summary>
    /// Geographic latitude in decimal degrees.
    /// </summary>
    public double Latitude { get; }

    /// <summary>
    /// Geographic longitude in decimal degrees.
    /// </summary>
    public double Longitude { get; }
}
