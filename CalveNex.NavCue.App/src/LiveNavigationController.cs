/*
 * Runs connect, disconnect, plan replacement, leg selection and shutdown one at a time on a single
 * task chain, where each step waits for the one before it even if that one failed. Public methods
 * change mode, intent and generation under one lock and queue a core operation. That operation
 * re-checks the intent before it commits, so a later request overrides an earlier queued one.
 * Telemetry events, host events and lifecycle changes all go through RequestRefresh, which merges
 * them into one scheduled Refresh that reads State and passes it to each subscriber. State copies
 * fields under the lock, builds the view outside it, and keeps the result only if generation and
 * mode did not change in between.
 */
using System.Diagnostics;
using CalveNex.NavCue.Core;
using CalveNex.NavCue.Fsuipc7;

namespace CalveNex.NavCue.App;

public sealed class LiveNavigationController : IAsyncDisposable
{
    /// <summary>
    /// Provider label used in status text when the connection is not the development type or its
    /// DisplayName is null.
    /// </summary>
    private const string DefaultProviderName = "FSUIPC7";
    /// <summary>
    /// Lifecycle of the controller itself, separate from the telemetry phase; Disconnecting also
    /// covers a connect that must first clean up an existing connection, and CleanupFailed blocks
    /// ConnectAsync until a Disconnect cleans up successfully.
    /// </summary>
    private enum Mode
    {
        Disconnected,
        Starting,
        Active,
        Unavailable,
        Disconnecting,
        CleanupFailed
    }

    /// <summary>
    /// Guards every mutable field below; handlers for telemetry and host events take it only
    /// briefly.
    /// </summary>
    private readonly object _sync = new();
    /// <summary>
    /// Receives Refresh; if this callback throws, the pending flag is cleared so a later request
    /// can schedule again.
    /// </summary>
    private readonly Action<Action> _schedule;
    private readonly Func<ILiveTelemetryConnection> _createConnection;
    /// <summary>
    /// Last task on the chain; Enqueue appends to it, and each queued operation first awaits it.
    /// </summary>
    private Task _tail = Task.CompletedTask;
    /// <summary>
    /// This and the next two tasks let a repeated request return the same task that is already in
    /// flight.
    /// </summary>
    private Task _connectTask = Task.CompletedTask;
    private Task _disconnectTask = Task.CompletedTask;
    private Task _selectLegTask = Task.CompletedTask;
    /// <summary>
    /// Null until the first shutdown; a faulted shutdown task lets ShutdownAsync be retried.
    /// </summary>
    private Task? _shutdownTask;

    private ILiveTelemetryConnection? _connection;
    private LiveNavigationHost? _host;
    private Action<SimulatorReadState>? _sourceHandler;
    private Action<LiveNavigationHostState>? _hostHandler;
    private FlightPlan? _plan;
    private PassageBinding? _binding;
    private Mode _mode;
    private string? _error;
    /// <summary>
    /// Raised by connect, disconnect and shutdown; a core operation compares the value it captured
    /// with this one to detect that a later request overrode it, while leg selection only captures
    /// it.
    /// </summary>
    private long _intent;
    /// <summary>
    /// Intent of the newest connect, so ConnectAsync can tell whether the queued connect is still
    /// the current request.
    /// </summary>
    private long _connectIntent;
    /// <summary>
    /// Raised on every observable change; State discards a view built while this moved.
    /// </summary>
    private long _generation;
    private bool _shutdownRequested;
    /// <summary>
    /// True while a Refresh is scheduled but not yet started, which merges bursts of events into
    /// one callback.
    /// </summary>
    private bool _refreshPending;
    private bool _selectingLeg;
    /// <summary>
    /// Count of replacements queued or running; while it is nonzero, leg selection is refused and
    /// no advisory cutover is passed to the view.
    /// </summary>
    private int _pendingPlanReplacements;
    /// <summary>
    /// Raised when a replacement is requested, not when it runs, so a leg selection queued earlier
    /// sees the mismatch and does nothing.
    /// </summary>
    private long _planRevision;
    /// <summary>
    /// Stopwatch timestamp of the latest applied plan replacement; an advisory sample is shown only
    /// if it was received after it, and MinValue lets any sample through.
    /// </summary>
    private long _advisoryRouteCutover = long.MinValue;

    public LiveNavigationController(
        Action<Action> schedule,
        Func<ILiveTelemetryConnection>? createConnection = null)
    {
        _schedule = schedule ?? throw new ArgumentNullException(nameof(schedule));
        // Without a factory, the packaged development connection is used.
        _createConnection = createConnection ?? CreateDefaultConnection;
    }

    internal static ILiveTelemetryConnection CreateDefaultConnection() =>
        Fsuipc7DevelopmentConnection.CreatePackaged();

    public event Action<LiveNavigationDisplayState>? StateChanged;

    public LiveNavigationDisplayState State
    {
        get
        {
            // The view is built outside the lock because it reads host and connection state, so it
            // can race with changes; after two rejected attempts an Updating placeholder is
            // returned instead.
            for (var attempt = 0; attempt < 2; attempt++)
            {
                ILiveTelemetryConnection? connection;
                LiveNavigationHost? host;
                FlightPlan? plan;
                PassageBinding? binding;
                Mode mode;
                string? error;
                long generation;
                bool closing, selectionBlocked;
                long? cutover;
                lock (_sync)
                {
                    connection = _connection;
                    host = _host;
                    plan = _plan;
                    binding = _binding;
                    mode = _mode;
                    error = _error;
                    generation = _generation;
                    closing = _shutdownRequested;
                    // Selection is blocked while a leg change is running or a replacement is
                    // pending.
                    selectionBlocked = _selectingLeg || _pendingPlanReplacements != 0;
                    // Passing null while replacements are pending makes Project show no advisory
                    // sample.
                    cutover = _pendingPlanReplacements == 0 ? _advisoryRouteCutover : null;
                }

                LiveNavigationDisplayState state;
                try
                {
                    state = Project(connection, host, plan, binding, mode, error, closing,
                        selectionBlocked, cutover);
                }
                catch (Exception ex)
                {
                    // A failure while building the view turns into an unavailable state that keeps
                    // the binding and offers Disconnect only if a connection exists.
                    state = new LiveNavigationDisplayState(
                        "FSUIPC7 — UNAVAILABLE",
                        false,
                        connection is not null,
                        null,
                        null,
                        null,
                        binding,
                        null,
                        "Could not read navigation state: " + ex.Message);
                }

                lock (_sync)
                {
                    // An advisory that went stale during the view build forces a retry even when
                    // generation did not change.
                    if (state.AdvisorySample is { } sample
                        && connection is Fsuipc7DevelopmentConnection current
                        && !current.IsAdvisoryCurrent(sample))
                    {
                        continue;
                    }

                    if (generation == _generation && mode == _mode)
                        return state;
                }
            }

            // Empty reads fields directly, so it must run under the lock.
            lock (_sync)
                return Empty("FSUIPC7 — UPDATING", false, _connection is not null);
        }
    }

    public Task ConnectAsync()
    {
        // State takes the lock itself, so it is read first; for an active connection its
        // CanConnect is true only when telemetry reports Stopped or DependencyUnavailable and
        // shutdown was not requested.
        var current = State;
        long intent;
        Task task;
        lock (_sync)
        {
            ObjectDisposedException.ThrowIf(_shutdownRequested, this);
            // A queued connect is reused only while no later disconnect or connect has cancelled it.
            if (!_connectTask.IsCompleted && _connectIntent == _intent)
                return _connectTask;
            if (_mode is Mode.Disconnecting or Mode.CleanupFailed)
                throw new InvalidOperationException("Complete Disconnect cleanup before connecting again.");
            // An active, healthy connection makes Connect do nothing.
            if (_mode == Mode.Active && !current.CanConnect)
                return Task.CompletedTask;
            intent = _connectIntent = ++_intent;
            _generation++;
            _error = null;
            // An existing connection is shown as Disconnecting because ConnectCoreAsync cleans it
            // up before starting a new one.
            _mode = _connection is null ? Mode.Starting : Mode.Disconnecting;
            task = _connectTask = Enqueue(() => ConnectCoreAsync(intent));
        }
        RequestRefresh();
        return task;
    }

    public Task DisconnectAsync()
    {
        long intent;
        Task task;
        lock (_sync)
        {
            // A repeated Disconnect returns the cleanup already in flight.
            if (!_disconnectTask.IsCompleted)
                return _disconnectTask;
            // Nothing to do only when idle with no connect queued; otherwise the new intent
            // overrides any queued connect.
            if (_mode == Mode.Disconnected && _connection is null && _connectTask.IsCompleted)
                return Task.CompletedTask;
            intent = ++_intent;
            _generation++;
            _mode = Mode.Disconnecting;
            _error = null;
            task = _disconnectTask = Enqueue(() => DisconnectCoreAsync(intent));
        }
        RequestRefresh();
        return task;
    }

    public Task ReplacePlanAsync(FlightPlan plan)
    {
        // A null plan is ignored without touching state.
        if (plan is null)
            return Task.CompletedTask;
        Task task;
        lock (_sync)
        {
            ObjectDisposedException.ThrowIf(_shutdownRequested, this);
            // Counters move when the request is made, so State and leg selection see the pending
            // replacement before the queued work runs.
            _planRevision++;
            _pendingPlanReplacements++;
            _generation++;
            task = Enqueue(async () =>
            {
                try
                {
                    await ReplacePlanCoreAsync(plan).ConfigureAwait(false);
                }
                finally
                {
                    // The decrement runs even when the core throws, for example
                    // ObjectDisposedException during shutdown, so selection is not left blocked.
                    lock (_sync)
                    {
                        _pendingPlanReplacements--;
                        _generation++;
                    }
                    RequestRefresh();
                }
            });
        }
        RequestRefresh();
        return task;
    }

    public Task SelectNextLegAsync() => SelectAdjacentLegAsync(1, null);
    /// <summary>
    /// Ties the selection to the displayed state the user acted on, so a press based on an outdated
    /// view is ignored.
    /// </summary>
    internal Task SelectNextLegAsync(LiveNavigationDisplayState pressed) =>
        SelectAdjacentLegAsync(1, pressed);
    public Task SelectPreviousLegAsync() => SelectAdjacentLegAsync(-1, null);

    private Task SelectAdjacentLegAsync(int direction, LiveNavigationDisplayState? pressed = null)
    {
        long intent;
        long revision;
        LiveNavigationHost host;
        FlightPlan plan;
        PassageBinding binding;
        Task task;
        lock (_sync)
        {
            // Only one leg change runs at a time; a second press returns the pending task.
            if (_selectingLeg)
                return _selectLegTask;
            if (_shutdownRequested || _mode != Mode.Active || _pendingPlanReplacements != 0
                || _host is null || _plan is null || _binding is null)
            {
                return Task.CompletedTask;
            }
            host = _host;
            plan = _plan;
            binding = _binding;
            intent = _intent;
            revision = _planRevision;
            // The flag blocks further selection and, through State, disables both selection
            // buttons until the finally block clears it.
            _selectingLeg = true;
            _generation++;
            task = _selectLegTask = Enqueue(async () =>
            {
                try
                {
                    Task selection;
                    lock (_sync)
                    {
                        // Rechecked when the operation runs: any connect, disconnect, shutdown,
                        // replacement or host swap since the request cancels it without an error.
                        if (_shutdownRequested || _mode != Mode.Active || intent != _intent
                            || revision != _planRevision || _pendingPlanReplacements != 0
                            || !ReferenceEquals(host, _host) || !ReferenceEquals(plan, _plan)
                            || binding != _binding)
                        {
                            return;
                        }
                        var authority = host.State;
                        if (!MatchesAuthority(authority, plan, binding)
                            || authority.Gate is LiveNavigationHostGate.ReplacementRequired or LiveNavigationHostGate.Faulted)
                        {
                            return;
                        }
                        // Example: the view showed leg 2, but the host has moved to leg 3 or
                        // started a new activation, so the press is dropped.
                        if (pressed is not null
                            && (!ReferenceEquals(pressed.Plan, plan)
                                || pressed.Binding != binding
                                || pressed.SelectedLegIndex != authority.Navigation.ActiveLegIndex
                                || pressed.SelectedLegActivation != authority.Passage.Activation))
                        {
                            return;
                        }
                        // Example: with 3 legs, active 2 and direction +1 gives 3, and active 0
                        // and direction -1 gives -1; both return without selecting.
                        var index = authority.Navigation.ActiveLegIndex + direction;
                        if (index < 0 || index >= plan.Legs.Count)
                            return;
                        // Started under the lock so host and plan cannot change between the checks
                        // and the call, but awaited after the lock is released.
                        selection = host.SelectLegAsync(index);
                    }
                    await selection.ConfigureAwait(false);
                }
                finally
                {
                    lock (_sync)
                    {
                        _selectingLeg = false;
                        _generation++;
                    }
                    RequestRefresh();
                }
            });
        }
        RequestRefresh();
        return task;
    }

    public Task ShutdownAsync()
    {
        long intent;
        Task task;
        lock (_sync)
        {
            // A running or successful shutdown is shared; only a faulted one runs cleanup again.
            if (_shutdownTask is { IsCompletedSuccessfully: true } or { IsCompleted: false })
                return _shutdownTask;
            // This flag is never cleared; ConnectAsync, ReplacePlanAsync and ReplacePlanCoreAsync
            // throw ObjectDisposedException once it is set.
            _shutdownRequested = true;
            intent = ++_intent;
            _generation++;
            _mode = Mode.Disconnecting;
            _error = null;
            task = _shutdownTask = Enqueue(() => DisconnectCoreAsync(intent));
        }
        RequestRefresh();
        return task;
    }

    /// <summary>
    /// Disposal is the same as ShutdownAsync, so repeated disposal shares the same task.
    /// </summary>
    public ValueTask DisposeAsync() => new(ShutdownAsync());

    /// <summary>
    /// Called only under _sync, so updates to _tail keep request order; the previous failure is
    /// swallowed only for chaining, and the returned task still carries this operation's own
    /// exception.
    /// </summary>
    private Task Enqueue(Func<Task> operation)
    {
        var previous = _tail;
        return _tail = Task.Run(async () =>
        {
            try { await previous.ConfigureAwait(false); } catch { }
            await operation().ConfigureAwait(false);
        });
    }

    /// <summary>
    /// Cleans up first; if cleanup throws, the catch records the error while CleanupAsync has
    /// already set CleanupFailed, which is why that mode is kept.
    /// </summary>
    private async Task ConnectCoreAsync(long intent)
    {
        ILiveTelemetryConnection? connection = null;
        try
        {
            await CleanupAsync().ConfigureAwait(false);
            lock (_sync)
            {
                // A disconnect, shutdown or later connect queued meanwhile overrides this one; its
                // own cleanup then handles whatever this operation leaves in the fields.
                if (intent != _intent || _shutdownRequested)
                    return;
                _mode = Mode.Starting;
                _generation++;
            }
            RequestRefresh();

            connection = _createConnection();
            lock (_sync)
            {
                _connection = connection;
                // A new connection resets the cutover, so its advisory samples are not filtered by
                // an earlier plan's timestamp.
                _advisoryRouteCutover = long.MinValue;
                _generation++;
            }
            // The handler captures this connection, so SourceChanged ignores late events from a
            // connection that has been replaced.
            Action<SimulatorReadState> sourceHandler = _ => SourceChanged(connection);
            lock (_sync) { _sourceHandler = sourceHandler; }
            connection.Telemetry.StateChanged += sourceHandler;
            if (connection is Fsuipc7DevelopmentConnection development)
                development.AdvisoryChanged += sourceHandler;

            FlightPlan? plan;
            PassageBinding? binding;
            lock (_sync)
            {
                plan = _plan;
                binding = _binding;
            }
            if (plan is not null)
            {
                // Plan and binding are always set together, so binding is non-null here; a
                // reconnect gets a new passage identity but keeps the route instance identity.
                var reconnectBinding = new PassageBinding(Guid.NewGuid().ToString("N"), binding!.RouteInstanceIdentity);
                var host = CreateHost(connection, plan, reconnectBinding);
                lock (_sync)
                {
                    _binding = reconnectBinding;
                    _host = host;
                    _generation++;
                }
                AttachHost(host);
            }

            lock (_sync)
            {
                // Re-check after host construction; Shutdown may have won the intent gate.
                if (intent != _intent || _shutdownRequested)
                    return;
            }

            await connection.StartAsync().ConfigureAwait(false);
            lock (_sync)
            {
                // Only the current intent moves to Active; an overridden start leaves its state
                // for the next queued cleanup.
                if (intent == _intent && !_shutdownRequested)
                {
                    _mode = Mode.Active;
                    _generation++;
                }
            }
        }
        catch (Exception ex)
        {
            lock (_sync)
            {
                // Errors from an overridden connect are dropped so they cannot overwrite a newer
                // request's state.
                if (intent == _intent)
                {
                    if (_mode != Mode.CleanupFailed)
                        _mode = Mode.Unavailable;
                    _error = "Could not start telemetry: " + ex.Message;
                    _generation++;
                }
            }
        }
        finally
        {
            RequestRefresh();
        }
    }

    private async Task DisconnectCoreAsync(long intent)
    {
        try
        {
            // If cleanup throws, the mode stays CleanupFailed and the exception reaches the
            // caller's task.
            await CleanupAsync().ConfigureAwait(false);
            lock (_sync)
            {
                // Only the newest request sets Disconnected, so a later queued connect is not
                // reported as disconnected.
                if (intent == _intent)
                {
                    _mode = Mode.Disconnected;
                    _error = null;
                    _generation++;
                }
            }
        }
        finally
        {
            RequestRefresh();
        }
    }

    /// <summary>
    /// Detaches and disposes the host first, then unsubscribes, stops and disposes the connection,
    /// trying each step and collecting failures. The host fields are cleared whatever happens, but
    /// the connection and its handler stay on failure so a later Disconnect can try again.
    /// </summary>
    private async Task CleanupAsync()
    {
        LiveNavigationHost? host;
        ILiveTelemetryConnection? connection;
        Action<SimulatorReadState>? sourceHandler;
        Action<LiveNavigationHostState>? hostHandler;
        lock (_sync)
        {
            connection = _connection;
            host = _host;
            sourceHandler = _sourceHandler;
            hostHandler = _hostHandler;
            _host = null;
            _hostHandler = null;
            _generation++;
        }

        var failures = new List<Exception>();
        if (host is not null)
        {
            try
            {
                host.StateChanged -= hostHandler;
                await host.DisposeAsync().ConfigureAwait(false);
            }
            catch (Exception ex) { failures.Add(ex); }
        }

        if (connection is not null)
        {
            try { connection.Telemetry.StateChanged -= sourceHandler; } catch (Exception ex) { failures.Add(ex); }
            if (connection is Fsuipc7DevelopmentConnection development)
                development.AdvisoryChanged -= sourceHandler;
            try { await connection.StopAsync().ConfigureAwait(false); }
            catch (Exception ex) { failures.Add(ex); }
            try { await connection.DisposeAsync().ConfigureAwait(false); }
            catch (Exception ex) { failures.Add(ex); }
        }

        lock (_sync)
        {
            if (failures.Count == 0)
            {
                _connection = null;
                _sourceHandler = null;
            }
            else
            {
                _mode = Mode.CleanupFailed;
                // Only the first failure's message is shown; the full list is in the
                // AggregateException.
                _error = "Cleanup is not confirmed. Retry Disconnect before connecting again. " + failures[0].Message;
            }
            _generation++;
        }

        if (failures.Count != 0)
            throw new AggregateException("Telemetry cleanup failed.", failures);
    }

    private async Task ReplacePlanCoreAsync(FlightPlan plan)
    {
        ILiveTelemetryConnection? connection;
        PassageBinding binding;
        LiveNavigationHost? newHost;
        lock (_sync)
        {
            ObjectDisposedException.ThrowIf(_shutdownRequested, this);
            // A host is built only for an active connection; otherwise the plan is stored and a
            // host is created on the next connect.
            connection = _mode == Mode.Active ? _connection : null;
        }

        // Both identities are new here, unlike a reconnect, which keeps the route instance
        // identity.
        binding = new PassageBinding(Guid.NewGuid().ToString("N"), Guid.NewGuid().ToString("N"));
        newHost = connection is null ? null : CreateHost(connection, plan, binding);

        LiveNavigationHost? oldHost;
        Action<LiveNavigationHostState>? oldHandler;
        bool closing;
        lock (_sync)
        {
            closing = _shutdownRequested;
            oldHost = _host;
            oldHandler = _hostHandler;
            // During shutdown the new plan is discarded, its host disposed and the operation
            // fails.
            if (!closing)
            {
                _plan = plan;
                _binding = binding;
                _host = newHost;
                _hostHandler = null;
                // Advisory samples received before this replacement are hidden from then on.
                _advisoryRouteCutover = Stopwatch.GetTimestamp();
                _generation++;
            }
        }

        if (closing)
        {
            if (newHost is not null)
                await newHost.DisposeAsync().ConfigureAwait(false);
            throw new ObjectDisposedException(nameof(LiveNavigationController));
        }

        // Attached after being published so HostChanged's identity check accepts its events.
        if (newHost is not null)
            AttachHost(newHost);

        // The old host is disposed only after the new one is published, so the state never points
        // at a disposed host.
        if (oldHost is not null)
        {
            oldHost.StateChanged -= oldHandler;
            await oldHost.DisposeAsync().ConfigureAwait(false);
        }
        RequestRefresh();
    }

    /// <summary>
    /// Builds a host over the connection's telemetry for the given plan and binding.
    /// </summary>
    private static LiveNavigationHost CreateHost(
        ILiveTelemetryConnection connection,
        FlightPlan plan,
        PassageBinding binding) =>
        new(connection.Telemetry, plan, binding, 0, 32);

    private void AttachHost(LiveNavigationHost host)
    {
        // The handler captures the host, so events from a replaced host are ignored.
        Action<LiveNavigationHostState> handler = _ => HostChanged(host);
        lock (_sync) { _hostHandler = handler; }
        host.StateChanged += handler;
    }

    private void SourceChanged(ILiveTelemetryConnection connection)
    {
        lock (_sync)
        {
            // Events from a connection that is no longer current are dropped.
            if (!ReferenceEquals(connection, _connection))
                return;
        }
        RequestRefresh();
    }

    private void HostChanged(LiveNavigationHost host)
    {
        lock (_sync)
        {
            if (!ReferenceEquals(host, _host))
                return;
        }
        RequestRefresh();
    }

    private void RequestRefresh()
    {
        lock (_sync)
        {
            // A refresh is already scheduled, and it will read the latest state when it runs.
            if (_refreshPending)
                return;
            _refreshPending = true;
        }
        try
        {
            _schedule(Refresh);
        }
        catch
        {
            lock (_sync)
                _refreshPending = false;
        }
    }

    private void Refresh()
    {
        // Cleared before State is read, so a change during this refresh schedules another one.
        lock (_sync) { _refreshPending = false; }
        var state = State;
        var handler = StateChanged;
        if (handler is null)
            return;
        // Each subscriber is called separately, so one that throws does not stop the rest.
        foreach (Action<LiveNavigationDisplayState> subscriber in handler.GetInvocationList())
        {
            try
            {
                subscriber(state);
            }
            catch
            {
                // A malformed UI subscriber must not suppress later lifecycle states.
            }
        }
    }

    /// <summary>
    /// Reads _shutdownRequested, _binding and _error without locking; callers must hold _sync.
    /// </summary>
    private LiveNavigationDisplayState Empty(string status, bool connect, bool disconnect) =>
        new(
            status,
            connect && !_shutdownRequested,
            disconnect,
            null,
            null,
            null,
            _binding,
            null,
            _error)
        {
            TelemetryPresentation = TelemetryPresentationState.Updating
        };

    /// <summary>
    /// The host state counts as authority only for this exact plan and binding with an active index
    /// inside the legs; example: 3 legs and index 3 fails.
    /// </summary>
    private static bool MatchesAuthority(
        LiveNavigationHostState state,
        FlightPlan plan,
        PassageBinding binding) =>
        ReferenceEquals(state.Passage.FlightPlan, plan)
        && state.Passage.Binding == binding
        && state.Navigation.ActiveLegIndex >= 0
        && state.Navigation.ActiveLegIndex < plan.Legs.Count;

    private static LiveNavigationDisplayState Project(
        ILiveTelemetryConnection? connection,
        LiveNavigationHost? host,
        FlightPlan? plan,
        PassageBinding? binding,
        Mode mode,
        string? error,
        bool closing,
        bool selectionBlocked,
        long? advisoryAfter)
    {
        var navigation = host?.State;
        var authority = plan is not null && navigation is not null
            && MatchesAuthority(navigation, plan, binding!);
        // Authority gives the host's active leg; a plan with no host shows leg 0; a host that does
        // not match gives no leg.
        int? index = authority ? navigation!.Navigation.ActiveLegIndex
            : navigation is null && plan is not null ? 0 : null;
        var leg = index is { } value ? plan!.Legs[value] : null;
        // Lifecycle modes are checked before any telemetry, so they override whatever the
        // connection reports.
        if (mode == Mode.Disconnecting)
            return Unqualified("FSUIPC7 — DISCONNECTING", false, false, TelemetryPresentationState.Disconnecting);
        if (mode == Mode.CleanupFailed)
            return Unqualified("FSUIPC7 — UNAVAILABLE · CLEANUP NOT CONFIRMED", false, true, TelemetryPresentationState.Unavailable);
        if (mode == Mode.Starting)
            return Unqualified("FSUIPC7 — CONNECTING", false, true, TelemetryPresentationState.Connecting);
        if (mode == Mode.Unavailable)
            return Unqualified("FSUIPC7 — UNAVAILABLE", true, connection is not null, TelemetryPresentationState.Unavailable);
        if (connection is null)
            return Unqualified("FSUIPC7 — DISCONNECTED", true, false, TelemetryPresentationState.Offline);

        var development = connection as Fsuipc7DevelopmentConnection;
        var developmentStatus = development?.Status;
        var developmentState = developmentStatus?.State ?? connection.Telemetry.State;
        // Status and telemetry reference different updates, so the view waits rather than mixing
        // the two.
        if (!ReferenceEquals(developmentState, connection.Telemetry.State))
        {
            return Unqualified("FSUIPC7 — UPDATING", false, true, TelemetryPresentationState.Updating);
        }
        var providerName = development?.DisplayName ?? DefaultProviderName;
        var status = developmentState.Phase switch
        {
            SimulatorReadPhase.ConnectedFresh => "FSUIPC7 — CONNECTED · DATA FRESH",
            SimulatorReadPhase.ConnectedStale => "FSUIPC7 — CONNECTED · DATA STALE",
            SimulatorReadPhase.Connecting => providerName + " — CONNECTING",
            SimulatorReadPhase.ConnectedAwaitingSample when development is not null =>
                providerName + " — CONNECTED · NAVIGATION UNQUALIFIED",
            SimulatorReadPhase.ConnectedAwaitingSample => "FSUIPC7 — CONNECTED · WAITING FOR DATA",
            _ => developmentState.DisconnectReason == SimulatorDisconnectReason.DependencyUnavailable
                ? providerName + " — UNAVAILABLE"
                : developmentState.DisconnectReason == SimulatorDisconnectReason.Stopped
                ? providerName + " — UNAVAILABLE · TELEMETRY STOPPED"
                : developmentState.DisconnectReason == SimulatorDisconnectReason.None
                ? providerName + " — CONNECTION REQUESTED"
                : providerName + " — DISCONNECTED · RETRYING"
        };
        // Only these disconnect reasons offer Connect again, which also lets ConnectAsync replace
        // an active connection.
        var hasFailure = developmentState.DisconnectReason is SimulatorDisconnectReason.Stopped or SimulatorDisconnectReason.DependencyUnavailable;
        var presentation = developmentState.Phase switch
        {
            SimulatorReadPhase.Connecting => TelemetryPresentationState.Connecting,
            SimulatorReadPhase.ConnectedAwaitingSample => TelemetryPresentationState.Waiting,
            SimulatorReadPhase.ConnectedFresh => TelemetryPresentationState.Fresh,
            SimulatorReadPhase.ConnectedStale => TelemetryPresentationState.Stale,
            _ when hasFailure => TelemetryPresentationState.Unavailable,
            _ => developmentState.DisconnectReason == SimulatorDisconnectReason.None
                ? TelemetryPresentationState.Requested
                : TelemetryPresentationState.Retrying
        };
        // A host needing replacement or faulted disables navigation; the fault message is shown
        // when there is one, otherwise reconnect advice.
        if (navigation?.Gate is LiveNavigationHostGate.ReplacementRequired or LiveNavigationHostGate.Faulted)
            return Unqualified("FSUIPC7 — LIVE NAVIGATION UNAVAILABLE", false, true, presentation) with
            {
                HostGate = navigation.Gate,
                Error = navigation.Fault?.Message ?? "Disconnect and reconnect to replace navigation authority."
            };
        if (developmentStatus?.Failure is { } failure)
        {
            // An unrecognized failure keeps the controller's own error.
            error = failure switch
            {
                Fsuipc7Failure.ConnectionUnavailable =>
                    "Start MSFS 2024 and check that FSUIPC7 is installed, running and connected. NavCue will retry local IPC.",
                Fsuipc7Failure.DependencyUnavailable =>
                    "The packaged FSUIPC7 worker or client files are missing, altered or unavailable. Restore the complete NavCue package, then choose Connect.",
                Fsuipc7Failure.WorkerFailure =>
                    "The FSUIPC7 worker or read failed. Check the FSUIPC7 connection. If retrying persists, choose Disconnect and then Connect.",
                Fsuipc7Failure.CleanupUnconfirmed =>
                    "FSUIPC7 worker exit is not confirmed. Choose Disconnect to retry cleanup before connecting again.",
                _ => error
            };
        }
        // The local Unqualified captures error, so this result carries the message chosen just
        // above.
        if (developmentStatus?.Failure == Fsuipc7Failure.CleanupUnconfirmed)
            return Unqualified(providerName + " — UNAVAILABLE · CLEANUP NOT CONFIRMED", false, true,
                TelemetryPresentationState.Unavailable);
        // Synchronized means there is no host, or the host has authority and has processed the
        // same telemetry state object being shown.
        var synchronized = navigation is null
            || (authority && ReferenceEquals(navigation.Navigation.TelemetryState, developmentState));
        Fsuipc7AdvisorySample? advisory = null;
        // An advisory is shown only while waiting for a sample, if it is current, received after
        // the cutover, not during shutdown, and there is either no plan or a synchronized host
        // that is compatibility-inhibited.
        if (developmentState.Phase == SimulatorReadPhase.ConnectedAwaitingSample
            && developmentStatus?.Advisory is { } candidateAdvisory
            && development!.IsAdvisoryCurrent(candidateAdvisory)
            && !closing
            && advisoryAfter is { } after
            && candidateAdvisory.ReceiptTimestamp > after
            && (plan is null
                || authority && synchronized && navigation!.Gate == LiveNavigationHostGate.CompatibilityInhibited))
        {
            advisory = candidateAdvisory;
            presentation = TelemetryPresentationState.Advisory;
            status = LiveNavigationDisplayState.AdvisoryStatus;
        }
        // The snapshot and guidance are exposed only when data is fresh and navigation has caught
        // up with it.
        var qualified = developmentState.Phase == SimulatorReadPhase.ConnectedFresh && synchronized;
        if (developmentState.Phase == SimulatorReadPhase.ConnectedFresh && !synchronized)
            status = "FSUIPC7 — CONNECTED · SYNCHRONIZING NAVIGATION";
        // Both selection flags need authority, Active mode, no shutdown and no pending selection
        // or replacement.
        var canSelectionChange = authority && mode == Mode.Active && !closing && !selectionBlocked;
        return new LiveNavigationDisplayState(
            status,
            hasFailure && !closing,
            true,
            qualified ? developmentState.Snapshot : null,
            qualified ? navigation?.Navigation.CurrentGuidance : null,
            leg,
            binding,
            navigation?.Gate,
            error)
        {
            Plan = plan,
            SelectedLegIndex = index,
            TelemetryPresentation = presentation,
            AdvisorySample = advisory,
            IsSynchronizing = developmentState.Phase == SimulatorReadPhase.ConnectedFresh && !synchronized,
            SelectedLegActivation = authority ? navigation!.Passage.Activation : null,
            CanSelectNextLeg = canSelectionChange && index is { } next && plan!.Legs.Count - 1 is var last && next < last,
            CanSelectPreviousLeg = canSelectionChange && index is > 0
        };

        // Builds a view without snapshot or guidance but keeps plan, leg, binding, gate and the
        // current error, and offers Connect only when not shutting down.
        LiveNavigationDisplayState Unqualified(
            string unqualifiedStatus,
            bool connect,
            bool disconnect,
            TelemetryPresentationState unqualifiedPresentation = TelemetryPresentationState.Unavailable) =>
            new(
                unqualifiedStatus,
                connect && !closing,
                disconnect,
                null,
                null,
                leg,
                binding,
                navigation?.Gate,
                error)
            {
                Plan = plan,
                SelectedLegIndex = index,
                TelemetryPresentation = unqualifiedPresentation
            };
    }
}
