/*
 * Checks great-circle geometry, flight plan construction, NavigationEngine evaluation and
 * LiveNavigationSession over manually pushed telemetry. Expected distances treat one degree of arc
 * as 60.0405 NM. Route.Equator and Route.Fresh place waypoints and telemetry at nautical-mile
 * positions along the equator, as the asserted distances show.
 */
using CalveNex.NavCue.Core;

namespace CalveNex.NavCue.Tests;

public class NavigationTests
{
    [Fact]
    public void Great_circle_distance_and_initial_course_match_known_pairs()
    {
        // One degree of arc is 60.04 NM on the 3440.065 NM sphere.
        Assert.Equal(60.0405, NavigationGeometry.GreatCircleDistanceNauticalMiles(new(0, 0), new(0, 1)), 3);
        // 90 degrees of latitude is 90 × 60.0405 ≈ 5403.6 NM, which is checked to one decimal
        // place.
        Assert.Equal(90 * 60.0405, NavigationGeometry.GreatCircleDistanceNauticalMiles(new(0, 0), new(90, 0)), 1);
        // Courses come out in the range 0 to 360, so due west is 270 rather than −90.
        Assert.Equal(0, NavigationGeometry.InitialTrueCourseDegrees(new(0, 0), new(1, 0)), 9);
        Assert.Equal(90, NavigationGeometry.InitialTrueCourseDegrees(new(0, 0), new(0, 1)), 9);
        Assert.Equal(270, NavigationGeometry.InitialTrueCourseDegrees(new(0, 0), new(0, -1)), 9);
        // Leaving 60°N due east the great circle starts a little north of east.
        var course = NavigationGeometry.InitialTrueCourseDegrees(new(60, 0), new(60, 10));
        Assert.InRange(course, 85, 86);
    }

    [Fact]
    public void A_flight_plan_joins_each_waypoint_to_the_next_and_needs_two()
    {
        // Waypoints at 0, 60 and 120 NM give two legs of 60 NM each, both due east.
        var plan = Route.Equator(0, 60, 120);

        Assert.Equal(2, plan.Legs.Count);
        // Neighbouring legs share the same waypoint instance, with no copy made.
        Assert.Same(plan.Waypoints[1], plan.Legs[0].Destination);
        Assert.Same(plan.Waypoints[1], plan.Legs[1].Origin);
        Assert.Equal(60, plan.Legs[1].DistanceNauticalMiles, 6);
        Assert.Equal(90, plan.Legs[1].InitialTrueCourseDegrees, 6);
        // A single waypoint is refused, and so are a blank identifier and a latitude beyond 90°.
        Assert.Throws<ArgumentException>(() => Route.Equator(0));
        Assert.Throws<ArgumentException>(() => new FlightPlanWaypoint(" ", new(0, 0)));
        Assert.Throws<ArgumentOutOfRangeException>(() => new GeoCoordinate(90.5, 0));
    }

    [Fact]
    public void Engine_measures_to_the_active_target_and_gives_the_next_course()
    {
        var plan = new FlightPlan([
            new FlightPlanWaypoint("A", new(0, 0)),
            new FlightPlanWaypoint("B", new(0, 1)),
            new FlightPlanWaypoint("C", new(1, 1))]);
        var engine = new NavigationEngine();
        var snapshot = Route.Snapshot(0);

        var first = engine.Evaluate(plan, snapshot, 0);
        Assert.Equal("B", first.TargetWaypoint.Identifier);
        // From A to B is one degree of longitude on the equator, which is 60.0405 NM.
        Assert.Equal(60.0405, first.DistanceToTargetNauticalMiles, 3);
        // The next leg, from B to C, runs due north, so its course is 0°.
        Assert.Equal(0, first.NextLegTrueCourseDegrees!.Value, 6);
        Assert.Equal(snapshot.ReceivedAtUtc, first.SnapshotReceivedAtUtc);
        // The last leg has no next leg, and index 2 is past the end of the plan.
        Assert.Null(engine.Evaluate(plan, snapshot, 1).NextLeg);
        Assert.Throws<ArgumentOutOfRangeException>(() => engine.Evaluate(plan, snapshot, 2));
    }

    [Fact]
    public void Live_session_gives_guidance_only_for_fresh_telemetry()
    {
        var source = new ManualTelemetrySource();
        using var session = new LiveNavigationSession(source, Route.Equator(0, 60, 120), 0);
        var published = new List<LiveNavigationState>();
        session.StateChanged += published.Add;
        Assert.Null(session.State.CurrentGuidance);

        // The aircraft is at 30 NM with the target at 60 NM, so the distance is 30 NM.
        source.State = Route.Fresh(30);
        Assert.Equal(30, session.State.CurrentGuidance!.DistanceToTargetNauticalMiles, 6);

        // Stale telemetry removes the guidance but still reports the phase.
        source.State = SimulatorReadState.ConnectedStale(Route.Snapshot(30));
        Assert.Null(session.State.CurrentGuidance);
        Assert.Equal(SimulatorReadPhase.ConnectedStale, session.State.Phase);

        source.State = Route.Fresh(30);
        session.SelectLeg(1);
        // On leg 1 the target is at 120 NM, so the distance from 30 NM is 90 NM.
        Assert.Equal(90, session.State.CurrentGuidance!.DistanceToTargetNauticalMiles, 6);
        // There are four publishes: fresh, stale, fresh again and the leg selection.
        Assert.Equal(4, published.Count);
    }

    [Fact]
    public void Live_session_refuses_an_out_of_range_leg_without_publishing()
    {
        var source = new ManualTelemetrySource { State = Route.Fresh(0) };
        var session = new LiveNavigationSession(source, Route.Equator(0, 60, 120), 0);
        var before = session.State;
        var published = 0;
        session.StateChanged += _ => published++;

        // A refused selection leaves the same state instance in place and publishes nothing.
        Assert.Throws<ArgumentOutOfRangeException>(() => session.SelectLeg(2));
        Assert.Same(before, session.State);
        Assert.Equal(0, published);

        // Disposing the session unsubscribes it from the source, and any later access to State
        // throws.
        session.Dispose();
        Assert.Equal(0, source.Subscribers);
        Assert.Throws<ObjectDisposedException>(() => session.State);
    }
}
