using System.Globalization;
using System.Windows.Data;

namespace CalveNex.NavCue.App;

/// <summary>
/// Emphasizes the leg row that directly follows the current waypoint index,
/// so exactly one leg is highlighted at a time.
/// </summary>
public sealed class ActiveLegRowConverter : IMultiValueConverter
{
    /// <summary>
    /// Leg rows are numbered so that row N joins waypoint N-1 to N; with current index 2 only row 3
    /// is true, and non-int inputs give false.
    /// </summary>
    public object Convert(object[] values, Type targetType, object? parameter, CultureInfo culture) =>
        values is [int row, int currentWaypointIndex] && row == currentWaypointIndex + 1;

    public object[] ConvertBack(object value, Type[] targetTypes, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
