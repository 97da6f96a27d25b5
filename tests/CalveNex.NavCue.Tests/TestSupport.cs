using CalveNex.NavCue.Core;

namespace CalveNex.NavCue.Tests;

/// <summary>Routes along the equator and a telemetry source that a test sets by hand.</summary>
internal static class Route
{
    /// <summary>Degrees of longitude in one nautical mile on the equator.</summary>
    internal const double DegreesPerMile = 1 / (3440.065 * Math.PI / 180);

    internal static FlightPlan Equator(params double[] miles) =>
        new(miles.Select((mile, index) => new FlightPlanWaypoint($"WP{index}", new GeoCoordinate(0, mile * DegreesPerMile))));

    internal static SimulatorSnapshot Snapshot(double mile, double speedKnots = 180, int second = 1) =>
        new(DateTimeOffset.UnixEpoch.AddSeconds(second), 0, mile * DegreesPerMile, 3000, 90, 90, speedKnots);

    internal static SimulatorReadState Fresh(double mile, int second = 1) =>
        SimulatorReadState.ConnectedFresh(Snapshot(mile, second: second));

    /// <summary>
    /// One observation a second at 180 kt (0.05 NM a second), east along the equator, from
    /// <paramref name="fromMile"/> to <paramref name="toMile"/>, numbered on from <paramref name="sequence"/>.
    /// </summary>
    internal static IEnumerable<PassageObservation> Flight(double fromMile, double toMile, long sequence = 1)
    {
        for (var mile = fromMile; mile <= toMile + 1e-9; mile += 0.05, sequence++)
            yield return new PassageObservation(Fresh(mile, (int)sequence), PassageSimulatorPhase.Running, false,
                sequence, 0, TimeSpan.FromSeconds(sequence), sequence);
    }

    internal static async Task Eventually(Func<bool> condition, string what)
    {
        for (var wait = 0; wait < 500 && !condition(); wait++) await Task.Delay(10);
        Assert.True(condition(), what);
    }
}

internal sealed class ManualTelemetrySource : ISimulatorTelemetrySource
{
    private SimulatorReadState _state = SimulatorReadState.Disconnected();

    public SimulatorReadState State
    {
        get => _state;
        set { _state = value; StateChanged?.Invoke(value); }
    }

    public event Action<SimulatorReadState>? StateChanged;

    internal int Subscribers => StateChanged?.GetInvocationList().Length ?? 0;
}
