/*
 * Holds flight-strip display settings, defaulting to Compact, 80% opacity and 75% scale. Normalize
 * returns Default outright when the mode or opacity is invalid, but repairs only an invalid scale.
 */
namespace CalveNex.NavCue.App;

public sealed record FlightStripPreferences(
    FlightStripMode Mode = FlightStripMode.Compact,
    int BackgroundOpacityPercent = 80,
    int ScalePercent = 75)
{
    public static FlightStripPreferences Default { get; } = new(FlightStripMode.Compact, 80, 75);

    /// <summary>
    /// Opacity must be a multiple of 5 from 20 to 100. A value of 45 passes, while 47 or 15 resets
    /// every setting.
    /// </summary>
    public FlightStripPreferences Normalize() =>
        Mode is FlightStripMode.Compact or FlightStripMode.UltraMinimal
            && BackgroundOpacityPercent is >= 20 and <= 100 && BackgroundOpacityPercent % 5 == 0
                ? this with { ScalePercent = IsValidScale(ScalePercent) ? ScalePercent : Default.ScalePercent }
            : Default;

    private static bool IsValidScale(int percent) =>
        percent is >= 70 and <= 120 && percent % 5 == 0;
}
