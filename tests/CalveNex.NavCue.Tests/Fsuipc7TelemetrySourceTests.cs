/*
 * Exercises the FSUIPC7 telemetry source through connecting, advisory sampling, retrying, failing
 * and stopping, and then the navigation controller built on top of it. Every source gets its
 * transports from a Transports factory, which counts each attempt and keeps every FakeTransport it
 * builds, so a test can check how many attempts ran and whether each transport was closed.
 * FakeTransport's Open, Read and Close members let a test inject a refused open, a rejected or
 * throwing read, or a close that throws. Tests wait for observable conditions through
 * Route.Eventually, and a short fixed delay is used only to show that nothing more happens.
 */
using CalveNex.NavCue.App;
using CalveNex.NavCue.Core;
using CalveNex.NavCue.Fsuipc7;

namespace CalveNex.NavCue.Tests;

public class Fsuipc7TelemetrySourceTests
{
    /// <summary>
    /// Passed as both timing arguments of the source, so several of its timed cycles fit inside one
    /// Route.Eventually wait.
    /// </summary>
    private static readonly TimeSpan Quick = TimeSpan.FromMilliseconds(5);

    [Fact]
    public async Task An_open_transport_gives_advisory_samples_while_the_state_awaits_a_sample()
    {
        var transports = new Transports(() => new FakeTransport());
        await using var source = new Fsuipc7TelemetrySource(transports.Create, Quick, Quick, true);
        var stateChanges = new List<SimulatorReadState>();
        var advisories = 0;
        source.StateChanged += stateChanges.Add;
        source.AdvisoryChanged += _ => advisories++;

        await source.StartAsync();
        // Waiting for three advisories means the phase is checked after sampling has settled, not
        // during the first sample.
        await Route.Eventually(() => advisories >= 3, "advisories");

        var status = source.Status;
        Assert.Same(source.State, status.State);
        Assert.Equal(SimulatorReadPhase.ConnectedAwaitingSample, status.State.Phase);
        // Only two transitions are expected, so advisories that keep arriving do not move the
        // state out of ConnectedAwaitingSample.
        Assert.Equal([SimulatorReadPhase.Connecting, SimulatorReadPhase.ConnectedAwaitingSample], stateChanges.Select(state => state.Phase));
        // 45 is the latitude encoded by Fsuipc7WorkerTests.Batch, which the default
        // FakeTransport.Read returns.
        Assert.Equal(45, status.Advisory!.Reported.LatitudeDegrees, 6);
        Assert.False(status.Advisory.NavigationEligible);
        Assert.True(source.IsAdvisoryCurrent(status.Advisory));
        // A later receipt sequence makes the earlier advisory stale, but it keeps the same attempt
        // id because the same connection produced both samples.
        await Route.Eventually(() => source.Status.Advisory!.ReceiptSequence > status.Advisory.ReceiptSequence, "a later sample");
        Assert.False(source.IsAdvisoryCurrent(status.Advisory));
        Assert.Equal(status.Advisory.AttemptId, source.Status.Advisory!.AttemptId);
        // Only one transport is expected because the first one never failed.
        Assert.Single(transports.Created);
    }

    [Fact]
    public async Task A_rejected_sample_clears_the_advisory()
    {
        var reads = 0;
        var transports = new Transports(() => new FakeTransport
        {
            Read = () => Interlocked.Increment(ref reads) == 1 ? Fsuipc7WorkerTests.Batch() : []
        });
        await using var source = new Fsuipc7TelemetrySource(transports.Create, Quick, Quick, true);
        await source.StartAsync();
        // After three reads the rejected samples have cleared the first advisory, yet the phase
        // stays at awaiting a sample rather than disconnecting.
        await Route.Eventually(() => reads >= 3, "reads");
        Assert.Null(source.Status.Advisory);
        Assert.Equal(SimulatorReadPhase.ConnectedAwaitingSample, source.State.Phase);
    }

    [Fact]
    public async Task A_refused_open_is_retried_through_a_new_transport()
    {
        // Every transport refuses to open, so every attempt fails the same way.
        var transports = new Transports(() => new FakeTransport { Open = new Fsuipc7OpenException() });
        await using var source = new Fsuipc7TelemetrySource(transports.Create, Quick, Quick, true);
        await source.StartAsync();
        // A second created transport shows that a refused open leads to a new attempt and does not
        // end the attempts.
        await Route.Eventually(() => transports.Created.Count >= 2, "a second attempt");

        Assert.Equal(Fsuipc7Failure.ConnectionUnavailable, source.Status.Failure);
        Assert.Equal(SimulatorDisconnectReason.ConnectionLost, source.State.DisconnectReason);
        // The refused transport is closed before it is replaced.
        Assert.True(transports.Created[0].Closed);
    }

    [Fact]
    public async Task Missing_client_files_or_package_end_the_attempts_with_dependency_unavailable()
    {
        // These are the two dependency failures: an open that throws NotSupportedException, and a
        // factory that throws FileNotFoundException before any transport exists.
        foreach (var create in new Func<FakeTransport>[]
        {
            () => new FakeTransport { Open = new NotSupportedException("unavailable") },
            () => throw new FileNotFoundException("incomplete")
        })
        {
            var transports = new Transports(create);
            await using var source = new Fsuipc7TelemetrySource(transports.Create, Quick, Quick, true);
            await source.StartAsync();
            await Route.Eventually(() => source.Status.Failure != Fsuipc7Failure.None, "a failure");
            // The extra 50 ms gives any further attempt time to start before the test asserts that
            // there was exactly one.
            await Task.Delay(50);

            Assert.Equal(Fsuipc7Failure.DependencyUnavailable, source.Status.Failure);
            Assert.Equal(SimulatorDisconnectReason.DependencyUnavailable, source.State.DisconnectReason);
            // Attempts is checked instead of Created.Count, because the throwing factory never
            // adds anything to Created.
            Assert.Equal(1, transports.Attempts);
        }
    }

    [Fact]
    public async Task A_failed_read_is_a_worker_failure_and_stop_leaves_disconnected_stopped()
    {
        var transports = new Transports(() => new FakeTransport { Read = () => throw new IOException("broken") });
        var source = new Fsuipc7TelemetrySource(transports.Create, Quick, TimeSpan.FromSeconds(30), true);
        await source.StartAsync();
        await Route.Eventually(() => source.Status.Failure == Fsuipc7Failure.WorkerFailure, "worker failure");
        Assert.Equal(SimulatorDisconnectReason.ConnectionLost, source.State.DisconnectReason);

        await source.StopAsync();

        // Stopping replaces the worker failure with a plain Disconnected(Stopped) state and clears
        // the failure.
        Assert.Equal(SimulatorReadState.Disconnected(SimulatorDisconnectReason.Stopped), source.State);
        Assert.Equal(Fsuipc7Failure.None, source.Status.Failure);
        // Every transport created during the retries has been closed by the time stop returns.
        Assert.All(transports.Created, transport => Assert.True(transport.Closed));
    }

    [Fact]
    public async Task A_close_that_cannot_confirm_the_exit_blocks_new_workers_until_a_stop_succeeds()
    {
        // The Close lambda captures this flag, so flipping it later lets the same transports close
        // successfully.
        var closeFails = true;
        var transports = new Transports(() => new FakeTransport
        {
            Open = new Fsuipc7OpenException(),
            Close = () => { if (closeFails) throw new IOException("exit not confirmed"); }
        });
        var source = new Fsuipc7TelemetrySource(transports.Create, Quick, Quick, true);
        await source.StartAsync();
        // A refused open followed by a close that throws is reported as CleanupUnconfirmed, and
        // the 50 ms wait then shows that no second transport is created.
        await Route.Eventually(() => source.Status.Failure == Fsuipc7Failure.CleanupUnconfirmed, "cleanup failure");
        await Task.Delay(50);
        Assert.Equal(1, transports.Attempts);

        // Stop rethrows the close's IOException and leaves the failure latched, and while it is
        // latched Start is refused.
        await Assert.ThrowsAsync<IOException>(source.StopAsync);
        Assert.Equal(Fsuipc7Failure.CleanupUnconfirmed, source.Status.Failure);
        await Assert.ThrowsAsync<InvalidOperationException>(source.StartAsync);

        // Once close succeeds, a stop clears the latch and ends in the Stopped disconnect reason.
        closeFails = false;
        await source.StopAsync();
        Assert.Equal(Fsuipc7Failure.None, source.Status.Failure);
        Assert.Equal(SimulatorDisconnectReason.Stopped, source.State.DisconnectReason);
    }

    [Fact]
    public async Task Controller_shows_the_advisory_position_speed_and_distance_to_the_selected_target()
    {
        var transports = new Transports(() => new FakeTransport());
        // offlineFake is false, so the connection is driven by the given source.
        var connection = new Fsuipc7DevelopmentConnection(
            new Fsuipc7TelemetrySource(transports.Create, Quick, Quick, true), offlineFake: false);
        // The dispatcher runs each action inline, so controller state is updated on the calling
        // thread.
        await using var controller = new LiveNavigationController(action => action(), () => connection);
        // 45°N 90°E to 46°N 90°E: the target is one degree of latitude north of the aircraft.
        var plan = new FlightPlan([
            new FlightPlanWaypoint("START", new GeoCoordinate(44, 90)),
            new FlightPlanWaypoint("NORTH", new GeoCoordinate(46, 90))]);

        await controller.ReplacePlanAsync(plan);
        await controller.ConnectAsync();
        await Route.Eventually(() => controller.State.IsAdvisory, "advisory state");

        var state = controller.State;
        Assert.Equal("FSUIPC7 ADVISORY — SOURCE AGE UNKNOWN", state.Status);
        Assert.Equal("ADVISORY", state.PresentationStatusText);
        // The expected text is formatted with the same culture as the controller, for example
        // "45.00000°".
        Assert.Equal(45.ToString("F5") + "°", state.LatitudeText);
        // 100 m/s converted to knots is 100 × 3600 / 1852 ≈ 194.0 kt.
        Assert.Equal((100 * 3600d / 1852d).ToString("F1") + " kt", state.SpeedText);
        // The aircraft is at 45°N, so the expected distance to the target is one degree of
        // latitude, about 60.04 NM.
        Assert.Equal(NavigationGeometry.GreatCircleDistanceNauticalMiles(new(45, 90), new(46, 90)).ToString("F2") + " NM", state.DistanceText);
        Assert.Equal("NORTH", state.TargetText);
        Assert.Equal("—", state.TrackText);
    }

    [Fact]
    public async Task Connect_without_a_packaged_worker_ends_unavailable_with_the_package_message()
    {
        // No connection factory is given here, so connecting has to fall back to the packaged
        // worker.
        await using var controller = new LiveNavigationController(action => action());

        await controller.ConnectAsync();
        // The wait ends when connecting is enabled again, which means the attempt has finished.
        await Route.Eventually(() => controller.State.CanConnect, "connect enabled again");

        var state = controller.State;
        Assert.Equal("FSUIPC7 — UNAVAILABLE", state.Status);
        Assert.StartsWith("The packaged FSUIPC7 worker or client files are missing", state.Error);
        // Disconnect stays available after the unavailable failure.
        Assert.True(state.CanDisconnect);
    }

    /// <summary>
    /// Counts each Create call before invoking the factory, so a factory that throws is still
    /// counted as an attempt.
    /// </summary>
    private sealed class Transports(Func<FakeTransport> create)
    {
        private int _attempts;
        public List<FakeTransport> Created { get; } = [];
        public int Attempts => _attempts;

        public IFsuipc7Transport Create()
        {
            Interlocked.Increment(ref _attempts);
            var transport = create();
            // The lock guards the list against concurrent Create calls.
            lock (Created) Created.Add(transport);
            return transport;
        }
    }

    private sealed class FakeTransport : IFsuipc7Transport
    {
        public Exception? Open { get; init; }
        public Func<IReadOnlyDictionary<ushort, byte[]>> Read { get; init; } = Fsuipc7WorkerTests.Batch;
        public Action Close { get; init; } = () => { };
        public bool Closed { get; private set; }

        /// <summary>
        /// Returns a faulted task instead of throwing, so the exception only appears when the
        /// caller awaits the open.
        /// </summary>
        public Task OpenAsync(CancellationToken cancellationToken) =>
            Open is null ? Task.CompletedTask : Task.FromException(Open);

        /// <summary>
        /// The requested offsets are ignored, and whatever Read gives is returned.
        /// </summary>
        public Task<IReadOnlyDictionary<ushort, byte[]>> ReadAsync(
            IReadOnlyList<(ushort Offset, int Width)> offsets, CancellationToken cancellationToken) =>
            Task.FromResult(Read());

        /// <summary>
        /// Closed is set only after Close returns, so a transport whose close throws stays marked
        /// as not closed.
        /// </summary>
        public Task CloseAsync()
        {
            Close();
            Closed = true;
            return Task.CompletedTask;
        }
    }
}
