/*
 * Computes guidance for one leg of a flight plan. After checking the arguments and the leg index,
 * it picks the active leg and, where one exists, the following leg. It then measures the
 * great-circle distance from the aircraft's reported position to the active leg's destination.
 * LiveNavigationSession calls ValidateLegSelection before storing a leg index.
 */
namespace CalveNex.NavCue.Core;

/// <summary>
/// Pure straight-line navigation from telemetry and route data.
/// No ATC, SimConnect, or radio-stack dependencies.
/// </summary>
public sealed class NavigationEngine
{
    public NavigationEvaluation Evaluate(
        FlightPlan flightPlan,
        SimulatorSnapshot simulatorSnapshot,
        int activeLegIndex)
    {
        ArgumentNullException.ThrowIfNull(flightPlan);
        ArgumentNullException.ThrowIfNull(simulatorSnapshot);
        ValidateLegSelection(flightPlan, activeLegIndex);

        var activeLeg = flightPlan.Legs[activeLegIndex];
        // On the last leg (index Count - 1) there is no following leg, so nextLeg is null. With
        // three legs, for example, index 2 gives null.
        var nextLeg = activeLegIndex + 1 < flightPlan.Legs.Count
            ? flightPlan.Legs[activeLegIndex + 1]
            : null;

        var distanceNm = NavigationGeometry.GreatCircleDistanceNauticalMiles(
            new GeoCoordinate(simulatorSnapshot.LatitudeDegrees, simulatorSnapshot.LongitudeDegrees),
            activeLeg.Destination.Coordinate);

        return new NavigationEvaluation(activeLegIndex, activeLeg, nextLeg, distanceNm, simulatorSnapshot);
    }

    internal static void ValidateLegSelection(FlightPlan flightPlan, int activeLegIndex)
    {
        ArgumentNullException.ThrowIfNull(flightPlan);

        // An empty plan is rejected before the range check, so the range message never reads
        // "between 0 and -1".
        if (flightPlan.Legs.Count == 0)
            throw new ArgumentException(
                "The flight plan must contain at least one usable leg.", nameof(flightPlan));

        // Both bounds are checked, so a negative index and one equal to Count both throw.
        if (activeLegIndex < 0 || activeLegIndex >= flightPlan.Legs.Count)
            throw new ArgumentOutOfRangeException(
                nameof(activeLegIndex), activeLegIndex,
                $"The active leg index must be between 0 and {flightPlan.Legs.Count - 1}.");
    }
}
