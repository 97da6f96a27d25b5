/*
 * Covers waypoint passage detection and the request-and-commit protocol of PassageSession.
 * Route.Flight produces observations between two nautical-mile positions along the equator, and
 * the tests feed them through Observe. When the coordination says TransitionRequested, it carries
 * an outstanding request that the caller commits. The tests cover advancing, completing the route,
 * resetting detection on a sample gap or position jump, rejecting stale or altered commits,
 * replaying a commit without effect, and resetting by run identity.
 */
using CalveNex.NavCue.Core;

namespace CalveNex.NavCue.Tests;

public class PassageTests
{
    private static readonly PassageBinding Binding = new("run-1", "route-1");

    [Fact]
    public void Flying_through_each_waypoint_advances_the_leg_then_completes_the_route()
    {
        var plan = Route.Equator(0, 1.5, 3);
        using var session = new PassageSession(plan, Binding, 0);
        var receipts = new List<PassageCommitReceipt>();

        // The flight runs from 0.1 to 3.4 NM, so it crosses both the 1.5 NM and the 3 NM
        // waypoints.
        foreach (var observation in Route.Flight(0.1, 3.4))
        {
            var state = session.Observe(observation, true, Binding);
            if (state.Coordination is { Disposition: PassageDisposition.TransitionRequested, OutstandingRequest: { } request })
            {
                Assert.Equal(PassagePath.IncomingGate, state.Coordination.AssessedProposal!.Path);
                var result = session.Commit(request);
                Assert.Equal(PassageDisposition.Committed, result.Disposition);
                receipts.Add(result.NewOutcome!);
            }
        }

        // Two commits happen: an advance to leg 1, then a completion. The route ends terminal and
        // stays on leg 1.
        Assert.Equal(2, receipts.Count);
        Assert.Equal(PassageAction.Advance, receipts[0].Request.Transition.Action);
        Assert.Equal(1, receipts[0].ActiveLegIndex);
        Assert.Equal(PassageAction.Complete, receipts[1].Request.Transition.Action);
        Assert.True(receipts[1].IsTerminal);
        Assert.Equal(1, session.State.ActiveLegIndex);
        Assert.True(session.State.IsTerminal);
        // The advance fell just past the first waypoint, not before it.
        var advancedAt = receipts[0].Request.Evidence.Sequence;
        Assert.InRange(0.1 + (advancedAt - 1) * 0.05, 1.5, 1.9);
    }

    [Fact]
    public void Untrusted_input_gives_no_proposal()
    {
        using var session = new PassageSession(Route.Equator(0, 1.5, 3), Binding, 0);
        // Passing false marks the input as untrusted, so no request is raised and the route stays
        // on leg 0.
        foreach (var observation in Route.Flight(0.1, 2.0))
            Assert.NotEqual(PassageDisposition.TransitionRequested, session.Observe(observation, false, Binding).Coordination.Disposition);
        Assert.Equal(0, session.State.ActiveLegIndex);
    }

    [Fact]
    public void A_sequence_gap_or_a_position_jump_resets_detection()
    {
        var detector = new WaypointPassageDetector(Route.Equator(0, 1.5, 3), "route-1");
        // Flying from 0.1 to 1.1 NM arms the detector before it reaches the 1.5 NM waypoint.
        var flight = Route.Flight(0.1, 1.1).ToArray();
        var state = detector.CreateState(0);
        foreach (var observation in flight) state = detector.Evaluate(state, observation).State;
        Assert.Equal(PassagePhase.Armed, state.Phase);

        var last = flight[^1];
        // A sequence that skips one number is treated as a gap: detection disarms and the attempt
        // count goes up by one.
        var gap = detector.Evaluate(state, Route.Flight(1.15, 1.15, last.Sequence + 2).Single() with
        { MonotonicReceiptTime = last.MonotonicReceiptTime + TimeSpan.FromSeconds(1), SimulatorTimeSeconds = last.SimulatorTimeSeconds + 1 });
        Assert.Equal((PassagePhase.Unarmed, PassageDiagnostic.SampleGap), (gap.State.Phase, gap.State.Diagnostic));
        Assert.Equal(state.Attempt + 1, gap.State.Attempt);

        // The next sequence number arrives, but the position has jumped from about 1.1 to 1.5 NM,
        // which is treated as a position jump.
        var jump = detector.Evaluate(state, Route.Flight(1.5, 1.5, last.Sequence + 1).Single() with
        { MonotonicReceiptTime = last.MonotonicReceiptTime + TimeSpan.FromSeconds(1), SimulatorTimeSeconds = last.SimulatorTimeSeconds + 1 });
        Assert.Equal((PassagePhase.Unarmed, PassageDiagnostic.PositionJump), (jump.State.Phase, jump.State.Diagnostic));

        // A replay of an already accepted sample changes nothing.
        Assert.Same(state, detector.Evaluate(state, last).State);
    }

    [Fact]
    public void A_stale_or_replayed_request_does_not_move_the_route_again()
    {
        using var session = new PassageSession(Route.Equator(0, 1.5, 3), Binding, 0);
        PassageTransitionRequest? request = null;
        // The loop stops at the first outstanding request.
        foreach (var observation in Route.Flight(0.1, 2.0))
            if (session.Observe(observation, true, Binding).Coordination.OutstandingRequest is { } outstanding)
            {
                request = outstanding;
                break;
            }
        Assert.NotNull(request);

        // A request with an older authority revision is rejected, and the original request can
        // still be committed afterwards.
        Assert.Equal(PassageDisposition.Rejected, session.Commit(request with { ExpectedAuthorityRevision = request.ExpectedAuthorityRevision - 1 }).Disposition);
        // Committing the same request again returns the same receipt with no new outcome, and the
        // route stays on leg 1.
        var committed = session.Commit(request);
        var replay = session.Commit(request);

        Assert.Same(committed.Receipt, replay.Receipt);
        Assert.Null(replay.NewOutcome);
        Assert.Equal(1, session.State.ActiveLegIndex);
        // A request whose result leg has been altered is rejected.
        Assert.Equal(PassageDisposition.Rejected, session.Commit(request with
        { Transition = request.Transition with { ResultLegIndex = 0 } }).Disposition);
    }

    [Fact]
    public void Reset_takes_a_new_run_identity_only()
    {
        using var session = new PassageSession(Route.Equator(0, 1.5, 3), Binding, 0);
        // Reset keeps the route identity, takes the new run and leg, and counts one activation.
        var reset = session.Reset("run-2", 1);

        Assert.Equal(new PassageBinding("run-2", "route-1"), reset.Binding);
        Assert.Equal(1, reset.ActiveLegIndex);
        Assert.Equal(1, reset.Activation);
        // Both the old run identity and the current one are refused.
        Assert.Throws<ArgumentException>(() => session.Reset("run-1", 0));
        Assert.Throws<ArgumentException>(() => session.Reset("run-2", 0));
        // Input bound to the old run is ignored.
        Assert.Same(reset, session.Observe(Route.Flight(0.1, 0.1).Single(), true, Binding));
    }
}
