namespace CalveNex.NavCue.App;

/// <summary>Named navigation-strip layouts exposed by the shell menu.</summary>
public enum FlightStripMode
{
    /// <summary>
    /// The shell menu offers only these two layouts.
    /// </summary>
    Compact,
    UltraMinimal
}
