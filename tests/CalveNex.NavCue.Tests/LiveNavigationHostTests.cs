/*
 * Drives LiveNavigationHost from two kinds of source. One is a ManualTelemetrySource, whose State
 * assignments push telemetry straight in. The other is an OrderedTelemetryBoundary, which delivers
 * synthetic observations inside a context. The tests check how the gate, the active leg, passage
 * commits, fault latching and reset by run identity work together, and that the host holds exactly
 * one subscription to its source. The last two constructor arguments are the starting leg and the
 * command queue capacity, and the overflow test sets that capacity to 1.
 */
using CalveNex.NavCue.Core;

namespace CalveNex.NavCue.Tests;

public class LiveNavigationHostTests
{
    private static readonly PassageBinding Binding = new("run-1", "route-1");
    /// <summary>
    /// The plan has waypoints 0, 1.5 and 3 NM east along the equator, which gives two legs.
    /// </summary>
    private static readonly FlightPlan Plan = Route.Equator(0, 1.5, 3);

    [Fact]
    public async Task Source_host_follows_telemetry_selects_legs_and_resets_under_a_new_run()
    {
        var source = new ManualTelemetrySource { State = Route.Fresh(0.5) };
        await using var host = new LiveNavigationHost(source, Plan, Binding, 0, 8);
        Assert.Equal(LiveNavigationHostGate.CompatibilityInhibited, host.State.Gate);
        // The aircraft is at 0.5 NM and the first target is at 1.5 NM, so the distance is 1.0 NM.
        Assert.Equal(1.0, host.State.Navigation.CurrentGuidance!.DistanceToTargetNauticalMiles, 6);

        source.State = Route.Fresh(1.0);
        Assert.Equal(0.5, host.State.Navigation.CurrentGuidance!.DistanceToTargetNauticalMiles, 6);

        var selected = await host.SelectLegAsync(1);
        Assert.Equal(1, selected.Navigation.ActiveLegIndex);
        // Leg 2 does not exist in a two-leg plan, so the command fails and the published state
        // stays the same instance.
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => host.SelectLegAsync(2));
        Assert.Same(selected, host.State);

        // Reset drops the current guidance until new telemetry arrives, and it refuses to reuse an
        // earlier run identity.
        var reset = await host.ResetAsync("run-2", 0);
        Assert.Equal("run-2", reset.Passage.Binding.SessionRunIdentity);
        Assert.Null(reset.Navigation.CurrentGuidance);
        await Assert.ThrowsAsync<ArgumentException>(() => host.ResetAsync("run-1", 0));
        // The source is heard through the new run's handler, and only once.
        source.State = Route.Fresh(1.2);
        // After the reset the host is back on leg 0, so at 1.2 NM the target at 1.5 NM is 0.3 NM
        // away.
        Assert.Equal(0.3, host.State.Navigation.CurrentGuidance!.DistanceToTargetNauticalMiles, 6);
        Assert.Equal(1, source.Subscribers);
    }

    [Fact]
    public async Task A_full_queue_closes_the_gate_with_queue_overflow_until_reset()
    {
        var source = new ManualTelemetrySource();
        await using var host = new LiveNavigationHost(source, Plan, Binding, 0, 1);
        var diagnostics = new List<LiveNavigationHostDiagnosticKind>();
        host.Diagnostic += diagnostic => diagnostics.Add(diagnostic.Kind);
        Task? overflowing = null;
        // Commands sent while the host publishes wait in its queue, which holds one.
        host.StateChanged += state =>
        {
            // The handler acts only once, so publishes caused by its own commands do not queue
            // more commands.
            if (overflowing is not null) return;
            // The first command fills the single queue slot, and the second finds no room.
            _ = host.SelectLegAsync(1);
            overflowing = host.SelectLegAsync(0);
        };

        source.State = Route.Fresh(0.5);

        await Assert.ThrowsAsync<InvalidOperationException>(() => overflowing!);
        Assert.Equal(LiveNavigationHostGate.Faulted, host.State.Gate);
        Assert.Equal(LiveNavigationHostDiagnosticKind.QueueOverflow, host.State.Fault!.Kind);
        Assert.Contains(LiveNavigationHostDiagnosticKind.QueueOverflow, diagnostics);

        var reset = await host.ResetAsync("run-2", 0);
        // Reset clears the fault and returns the gate to the CompatibilityInhibited state it had
        // at start.
        Assert.Equal(LiveNavigationHostGate.CompatibilityInhibited, reset.Gate);
        Assert.Null(reset.Fault);
    }

    [Fact]
    public async Task Disposal_detaches_the_source_and_refuses_further_use()
    {
        var source = new ManualTelemetrySource();
        var host = new LiveNavigationHost(source, Plan, Binding, 0, 8);
        // Building the host subscribes it to the source exactly once.
        Assert.Equal(1, source.Subscribers);

        await host.DisposeAsync();

        Assert.Equal(0, source.Subscribers);
        Assert.Throws<ObjectDisposedException>(() => host.State);
        await Assert.ThrowsAsync<ObjectDisposedException>(() => host.SelectLegAsync(1));
    }

    [Fact]
    public async Task Ordered_host_commits_a_passage_from_certified_observations()
    {
        var boundary = new OrderedTelemetryBoundary();
        await using var host = new LiveNavigationHost(boundary, Plan, Binding, 0, 32);
        var committed = new List<PassageCommitReceipt>();
        host.PassageCommitted += committed.Add;

        // The flight runs from 0.1 to 2.0 NM, so it crosses the waypoint at 1.5 NM once.
        Publish(boundary, boundary.BeginContext().Context, Route.Flight(0.1, 2.0));

        var receipt = Assert.Single(committed);
        Assert.Equal(1, receipt.ActiveLegIndex);
        Assert.Equal(1, host.State.Navigation.ActiveLegIndex);
        Assert.Equal(LiveNavigationHostGate.SyntheticReady, host.State.Gate);
    }

    [Fact]
    public async Task A_declared_loss_latches_a_fault_until_delivery_is_repaired_and_the_host_reset()
    {
        var boundary = new OrderedTelemetryBoundary();
        await using var host = new LiveNavigationHost(boundary, Plan, Binding, 0, 32);
        var committed = 0;
        host.PassageCommitted += _ => committed++;
        var context = boundary.BeginContext().Context;

        // A declared loss resolves as Faulted and latches a DeliveryLoss fault.
        var loss = boundary.DeclareLoss("producer gap");

        Assert.Equal(SyntheticAdmissionDisposition.Faulted, (await loss.Completion).Admission);
        Assert.Equal(LiveNavigationHostDiagnosticKind.DeliveryLoss, host.State.Fault!.Kind);
        // Observations published after the loss commit nothing, because the gate stays Faulted.
        Publish(boundary, context, Route.Flight(0.1, 2.0));
        Assert.Equal(0, committed);
        Assert.Equal(LiveNavigationHostGate.Faulted, host.State.Gate);
        // Reset is refused while the boundary still reports the loss.
        await Assert.ThrowsAsync<InvalidOperationException>(() => host.ResetAsync("run-2", 0));
        Assert.Equal(LiveNavigationHostGate.Faulted, host.State.Gate);

        // After delivery is repaired, reset clears the fault. With this source the gate becomes
        // Inhibited, not CompatibilityInhibited.
        boundary.RepairSyntheticDelivery();
        var reset = await host.ResetAsync("run-2", 0);

        Assert.Null(reset.Fault);
        Assert.Equal(LiveNavigationHostGate.Inhibited, reset.Gate);
    }

    /// <summary>
    /// Wraps each observation as a Running candidate with the replay proof and currency used by
    /// every ordered-host test.
    /// </summary>
    private static void Publish(OrderedTelemetryBoundary boundary, SyntheticContext context, IEnumerable<PassageObservation> flight)
    {
        foreach (var observation in flight)
            boundary.PublishObservation(context, new SyntheticTelemetryCandidate(observation.Telemetry,
                PassageSimulatorPhase.Running, observation.MonotonicReceiptTime, observation.SimulatorTimeSeconds,
                false, SyntheticTupleProof.CoherentReplayWithObservedDiscontinuity, SyntheticCurrency.CurrentInReplay));
    }
}
