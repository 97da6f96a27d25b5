/*
 * xUnit tests of the app-side logic. They cover the PLN preview loader, the flight-strip
 * preference store and its normalization, the plan-folder policy, the LiveNavigationController
 * driven through a fake connection, and the precedence of the display state's presentation. xUnit
 * creates a new instance for each test, so each test gets its own temporary folder, which Dispose
 * deletes. Plan text for failing files comes from the helpers in FlightPlanParserTests.
 */
using CalveNex.NavCue.App;
using CalveNex.NavCue.Core;

namespace CalveNex.NavCue.Tests;

public sealed class AppLogicTests : IDisposable
{
    /// <summary>
    /// Expects the sample plan in a Data folder beside the test assembly.
    /// </summary>
    private static readonly string SamplePath = Path.Combine(AppContext.BaseDirectory, "Data", "sample.pln");
    /// <summary>
    /// CreateTempSubdirectory makes a fresh, uniquely named folder with this prefix for every test
    /// instance.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("navcue-").FullName;

    /// <summary>
    /// Deletes recursively, so files written by the tests go too.
    /// </summary>
    public void Dispose() => Directory.Delete(_folder, true);

    [Fact]
    public void Loader_previews_a_plan_with_its_airports_legs_and_totals()
    {
        var loader = new PlanPreviewLoader();

        Assert.True(loader.Import(SamplePath));

        var preview = loader.Preview!;
        Assert.Null(loader.ImportError);
        Assert.Equal("sample.pln", preview.FileName);
        Assert.Equal("EDDF", preview.DepartureAirport?.Identifier);
        Assert.Equal("Munich", preview.DestinationAirport?.Name);
        Assert.Equal(("EDDF", "EDDM"), (preview.StartIdentifier, preview.EndIdentifier));
        // Three waypoints give two legs, because each leg joins two consecutive waypoints.
        Assert.Equal("3 waypoints · 2 consecutive legs", preview.RouteCountText);
        // Compared to 9 decimal places, so only floating-point noise may differ.
        Assert.Equal(preview.FlightPlan.Legs.Sum(leg => leg.DistanceNauticalMiles), preview.TotalDistanceNauticalMiles, 9);
        Assert.Equal([1, 2], preview.Legs.Select(leg => leg.Number));
        Assert.Equal(("ANEKI", "EDDM"), (preview.Legs[1].OriginIdentifier, preview.Legs[1].DestinationIdentifier));
        // A course that rounds to 360.0 shows as 000.0.
        Assert.Equal(0.0.ToString("000.0") + "°", new PreviewLeg(1, "A", "B", 359.96, 1).CourseText);
    }

    [Fact]
    public void Loader_tells_the_user_why_a_file_failed_and_keeps_the_last_preview()
    {
        var loader = new PlanPreviewLoader();
        Assert.True(loader.Import(SamplePath));
        var preview = loader.Preview;
        // Leaves the file absent when content is null, which gives the not-found case. It asserts
        // both the failure and that the preview is the very same object as before.
        string Fails(string? content, string name)
        {
            var path = Path.Combine(_folder, name);
            if (content is not null) File.WriteAllText(path, content);
            Assert.False(loader.Import(path));
            Assert.Same(preview, loader.Preview);
            return loader.ImportError!;
        }

        Assert.Contains("could not be found", Fails(null, "missing.pln"));
        Assert.Contains("malformed XML", Fails("<SimBase.Document>", "broken.pln"));
        // Minutes of 60 are out of range, so the first waypoint's position is rejected even though
        // the XML is well formed.
        Assert.Contains("usable coordinates", Fails(FlightPlanParserTests.Plan(
            FlightPlanParserTests.Waypoint("A", "N1° 60' 0\",E1° 0' 0\"") + FlightPlanParserTests.Waypoint("B", "N1° 0' 0\",E1° 0' 0\"")), "coordinates.pln"));
        Assert.Contains("at least two waypoints", Fails(FlightPlanParserTests.Plan(
            FlightPlanParserTests.Waypoint("A", "N1° 0' 0\",E1° 0' 0\"")), "short.pln"));
    }

    [Fact]
    public void Preference_store_round_trips_and_falls_back_to_defaults()
    {
        // The nested folder does not exist yet, so Load must fall back to defaults and Save must
        // create the folder for the round trip to pass.
        var path = Path.Combine(_folder, "nested", "flight-strip.json");
        var store = new FlightStripPreferenceStore(path);
        Assert.Equal(FlightStripPreferences.Default, store.Load());

        store.Save(new FlightStripPreferences(FlightStripMode.UltraMinimal, 45, 110));
        Assert.Equal(new FlightStripPreferences(FlightStripMode.UltraMinimal, 45, 110), store.Load());
        // Saving normalizes: an opacity off the scale resets everything.
        store.Save(new FlightStripPreferences(FlightStripMode.UltraMinimal, 10, 110));
        Assert.Equal(FlightStripPreferences.Default, store.Load());

        // Writes raw JSON over the store's file, bypassing Save and its normalization.
        FlightStripPreferences Stored(string json)
        {
            File.WriteAllText(path, json);
            return store.Load();
        }
        // Broken JSON, an unknown mode name and an opacity given as a string all give the full
        // defaults.
        Assert.Equal(FlightStripPreferences.Default, Stored("{not json"));
        Assert.Equal(FlightStripPreferences.Default, Stored("""{"Mode":"Wide","BackgroundOpacityPercent":50}"""));
        Assert.Equal(FlightStripPreferences.Default, Stored("""{"Mode":"Compact","BackgroundOpacityPercent":"50"}"""));
        // Mode is read by its name. A missing scale becomes 75, and 72 becomes the same 75 while
        // mode and opacity are kept.
        Assert.Equal(new FlightStripPreferences(FlightStripMode.Compact, 50, 75), Stored("""{"Mode":"Compact","BackgroundOpacityPercent":50}"""));
        Assert.Equal(new FlightStripPreferences(FlightStripMode.Compact, 50, 75), Stored("""{"Mode":"Compact","BackgroundOpacityPercent":50,"ScalePercent":72}"""));
        // An undefined enum value normalizes to the defaults.
        Assert.Equal(FlightStripPreferences.Default, new FlightStripPreferences((FlightStripMode)7, 50, 100).Normalize());
        // The upper ends, opacity 100 and scale 120, pass through unchanged.
        Assert.Equal(new FlightStripPreferences(FlightStripMode.Compact, 100, 120), new FlightStripPreferences(FlightStripMode.Compact, 100, 120).Normalize());
    }

    [Fact]
    public void Folder_policy_picks_the_one_simulator_folder_with_plans_until_an_import_succeeds()
    {
        var store = Path.Combine("/users/pilot/local", "Packages", "Microsoft.Limitless_8wekyb3d8bbwe", "LocalState");
        var legacy = Path.Combine("/users/pilot/roaming", "Microsoft Flight Simulator 2024", "LocalState");
        var withPlans = new HashSet<string> { store };
        var accessible = true;
        // The policy takes three delegates: a special-folder resolver, a has-plans check that
        // throws IOException for "/broken", and an accessibility check.
        var policy = new PlanPickerFolderPolicy(
            folder => folder switch
            {
                Environment.SpecialFolder.LocalApplicationData => "/users/pilot/local",
                Environment.SpecialFolder.ApplicationData => "/users/pilot/roaming",
                _ => null
            },
            path => withPlans.Contains(path) || (path == "/broken" ? throw new IOException() : false),
            _ => accessible);

        // Only one candidate folder has plans, so it is chosen.
        Assert.Equal(store, policy.GetInitialDirectory());
        withPlans = [legacy];
        Assert.Equal(legacy, policy.GetInitialDirectory());
        withPlans = [store, legacy];
        // Both candidates have plans, so no folder is suggested.
        Assert.Null(policy.GetInitialDirectory());

        // A failed import records nothing.
        policy.CompleteImport("/plans/failed/route.pln", false);
        Assert.Null(policy.GetInitialDirectory());
        policy.CompleteImport("/plans/route.pln", true);
        // After a successful import the file's folder wins, even though both candidates still have
        // plans.
        Assert.Equal("/plans", policy.GetInitialDirectory());
        accessible = false;
        // An inaccessible remembered folder is not suggested, and the two-candidate case still
        // gives null.
        Assert.Null(policy.GetInitialDirectory());

        // A relative root is rejected.
        var relative = new PlanPickerFolderPolicy(_ => "relative", _ => true, _ => true);
        Assert.Null(relative.GetInitialDirectory());
    }

    [Fact]
    public async Task Controller_loads_a_plan_connects_steps_legs_and_disconnects()
    {
        var source = new ManualTelemetrySource();
        var connection = new FakeConnection(source);
        // Runs each dispatched action inline, so the state is current right after every await. The
        // factory hands the controller the fake connection.
        var controller = new LiveNavigationController(action => action(), () => connection);
        var published = new List<LiveNavigationDisplayState>();
        controller.StateChanged += published.Add;
        Assert.Equal(("FSUIPC7 — DISCONNECTED", "NO PLN"), (controller.State.Status, controller.State.PresentationStatusText));

        await controller.ReplacePlanAsync(Route.Equator(0, 1.5, 3));
        Assert.Equal(0, controller.State.SelectedLegIndex);
        // No next-leg selection before connecting, even though the plan has two legs.
        Assert.False(controller.State.CanSelectNextLeg);

        await controller.ConnectAsync();
        Assert.True(connection.Started);
        // Setting the manual source's state drives the controller synchronously through its
        // subscription.
        source.State = Route.Fresh(0.5);
        var state = controller.State;
        Assert.Equal("FSUIPC7 — CONNECTED · DATA FRESH", state.Status);
        Assert.True(state.IsNavigationReady);
        // Built with ToString so the expected text uses the same culture as the controller.
        Assert.Equal(1.0.ToString("F2") + " NM", state.DistanceText);
        Assert.Equal("WP1", state.TargetText);
        Assert.True(state.CanSelectNextLeg);
        Assert.False(state.CanSelectPreviousLeg);

        await controller.SelectNextLegAsync();
        state = controller.State;
        Assert.Equal(1, state.SelectedLegIndex);
        Assert.Equal(2.5.ToString("F2") + " NM", state.DistanceText);
        Assert.Equal("Leg 2 · manual selection · automatic passage off", state.LegText);
        Assert.False(state.CanSelectNextLeg);
        // On the last leg, asking for the next one leaves the index at 1.
        await controller.SelectNextLegAsync();
        Assert.Equal(1, controller.State.SelectedLegIndex);
        await controller.SelectPreviousLegAsync();
        Assert.Equal(0, controller.State.SelectedLegIndex);

        await controller.DisconnectAsync();
        Assert.Equal("FSUIPC7 — DISCONNECTED", controller.State.Status);
        // Disconnect both stops and disposes the connection and drops the subscription to the
        // source.
        Assert.True(connection.Stopped && connection.Disposed);
        Assert.Equal(0, source.Subscribers);
        Assert.Equal("FSUIPC7 — DISCONNECTED", published[^1].Status);

        await controller.ShutdownAsync();
        // After shutdown the controller refuses to connect again.
        await Assert.ThrowsAsync<ObjectDisposedException>(controller.ConnectAsync);
    }

    [Fact]
    public async Task Controller_reports_a_connection_that_fails_to_start_and_allows_connect_again()
    {
        // StartFailure makes StartAsync return a faulted task.
        var connection = new FakeConnection(new ManualTelemetrySource()) { StartFailure = new IOException("no link") };
        await using var controller = new LiveNavigationController(action => action(), () => connection);

        // The start failure is reported in the state rather than thrown from ConnectAsync.
        await controller.ConnectAsync();

        var state = controller.State;
        Assert.Equal("FSUIPC7 — UNAVAILABLE", state.Status);
        Assert.Equal("Could not start telemetry: no link", state.Error);
        Assert.True(state.CanConnect);
        Assert.Equal("UNAVAILABLE", state.PresentationStatusText);
    }

    [Fact]
    public void Display_state_presentation_follows_its_precedence()
    {
        var plan = Route.Equator(0, 1.5, 3);
        // Builds a state with leg 0 selected whenever a plan is given, so only the telemetry, the
        // gate and the sync flag vary.
        LiveNavigationDisplayState State(TelemetryPresentationState telemetry, LiveNavigationHostGate? gate = null,
            FlightPlan? withPlan = null, bool synchronizing = false) =>
            new("status", false, false, null, null, withPlan?.Legs[0], null, gate, "")
            {
                TelemetryPresentation = telemetry,
                Plan = withPlan,
                SelectedLegIndex = withPlan is null ? null : 0,
                IsSynchronizing = synchronizing
            };

        // Unavailable telemetry beats synchronizing, and disconnecting beats a faulted gate.
        Assert.Equal(NavigationPresentationState.Unavailable, State(TelemetryPresentationState.Unavailable, synchronizing: true).PresentationState);
        Assert.Equal(NavigationPresentationState.Disconnecting, State(TelemetryPresentationState.Disconnecting, LiveNavigationHostGate.Faulted).PresentationState);
        // A ReplacementRequired gate turns connecting into Unavailable, while
        // CompatibilityInhibited leaves it Connecting.
        Assert.Equal(NavigationPresentationState.Unavailable, State(TelemetryPresentationState.Connecting, LiveNavigationHostGate.ReplacementRequired).PresentationState);
        Assert.Equal(NavigationPresentationState.Connecting, State(TelemetryPresentationState.Connecting, LiveNavigationHostGate.CompatibilityInhibited).PresentationState);
        Assert.Equal("SYNC", State(TelemetryPresentationState.Fresh, withPlan: plan, synchronizing: true).PresentationStatusText);
        // Offline reads NO PLN without a plan and OFFLINE with one.
        Assert.Equal("NO PLN", State(TelemetryPresentationState.Offline).PresentationStatusText);
        Assert.Equal("OFFLINE", State(TelemetryPresentationState.Offline, withPlan: plan).PresentationStatusText);
        // Advisory without a sample, and fresh without guidance, give no navigation.
        var noGuidance = State(TelemetryPresentationState.Fresh, withPlan: plan);
        Assert.Equal("NO NAV", noGuidance.PresentationStatusText);
        Assert.Equal("NO NAV", State(TelemetryPresentationState.Advisory, withPlan: plan).PresentationStatusText);
        // Without guidance the distance and speed show dashes, but the target still comes from the
        // selected leg.
        Assert.Equal(("—", "—"), (noGuidance.DistanceText, noGuidance.CompactSpeedText));
        Assert.Equal("WP1", noGuidance.TargetText);
        Assert.Equal("No PLN loaded", State(TelemetryPresentationState.Fresh).LegText);
    }

    private sealed class FakeConnection(ManualTelemetrySource source) : ILiveTelemetryConnection
    {
        public Exception? StartFailure { get; init; }
        public bool Started { get; private set; }
        public bool Stopped { get; private set; }
        public bool Disposed { get; private set; }
        public ISimulatorTelemetrySource Telemetry => source;

        public Task StartAsync()
        {
            Started = true;
            // The failure goes into a faulted task instead of being thrown, so it surfaces where
            // the caller awaits.
            return StartFailure is null ? Task.CompletedTask : Task.FromException(StartFailure);
        }

        public Task StopAsync()
        {
            Stopped = true;
            return Task.CompletedTask;
        }

        public ValueTask DisposeAsync()
        {
            Disposed = true;
            return ValueTask.CompletedTask;
        }
    }
}
