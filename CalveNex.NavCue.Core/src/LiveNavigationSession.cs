/*
 * Joins a telemetry source with a validated flight plan and republishes a LiveNavigationState
 * whenever the source reports a change or the caller selects another leg. One lock guards the
 * current state, the event subscription and the disposed flag, so telemetry callbacks, SelectLeg
 * and Dispose never overlap. StateChanged subscribers run while that lock is held. Each evaluation
 * re-reads the source's current state and computes guidance only when that state is connected and
 * fresh.
 */
namespace CalveNex.NavCue.Core;

/// <summary>
/// Fail-closed live navigation view model over a telemetry provider and validated flight plan.
/// Disconnected/stale telemetry never exposes navigation guidance.
/// </summary>
public sealed class LiveNavigationSession : IDisposable
{
    private readonly ISimulatorTelemetrySource _source;
    private readonly FlightPlan _flightPlan;
    private readonly NavigationEngine _engine = new();
    private readonly object _sync = new();
    private LiveNavigationState _state;
    private bool _disposed;

    public LiveNavigationSession(
        ISimulatorTelemetrySource source,
        FlightPlan flightPlan,
        int activeLegIndex)
    {
        ArgumentNullException.ThrowIfNull(source);
        NavigationEngine.ValidateLegSelection(flightPlan, activeLegIndex);

        _source = source;
        _flightPlan = flightPlan;
        // This disconnected value only keeps the field assigned until the locked evaluation below
        // replaces it.
        _state = new LiveNavigationState(
            SimulatorReadState.Disconnected(SimulatorDisconnectReason.None),
            activeLegIndex,
            currentGuidance: null);

        lock (_sync)
        {
            // The handler is attached inside the lock, so a change raised on another thread waits
            // until the first evaluation is stored. On failure the handler is detached before
            // rethrowing, so the source keeps no reference to a half-built session.
            _source.StateChanged += OnTelemetryChanged;
            try
            {
                _state = EvaluateLatest(activeLegIndex);
            }
            catch
            {
                _source.StateChanged -= OnTelemetryChanged;
                throw;
            }
        }
    }

    public event Action<LiveNavigationState>? StateChanged;

    public LiveNavigationState State
    {
        get
        {
            lock (_sync)
            {
                ObjectDisposedException.ThrowIf(_disposed, this);
                return _state;
            }
        }
    }

    public void SelectLeg(int activeLegIndex)
    {
        lock (_sync)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);

            NavigationEngine.ValidateLegSelection(_flightPlan, activeLegIndex);
            Publish(EvaluateLatest(activeLegIndex));
        }
    }

    public void Dispose()
    {
        lock (_sync)
        {
            if (_disposed)
                return;

            _disposed = true;
            _source.StateChanged -= OnTelemetryChanged;
            // Drops subscriber references, and any late telemetry callback returns early on
            // _disposed.
            StateChanged = null;
        }
    }

    private void OnTelemetryChanged(SimulatorReadState telemetryState)
    {
        lock (_sync)
        {
            if (_disposed)
                return;

            // Keeps the selected leg and ignores the event argument in favour of a fresh read of
            // _source.State.
            Publish(EvaluateLatest(_state.ActiveLegIndex));
        }
    }

    private LiveNavigationState EvaluateLatest(int activeLegIndex)
    {
        var telemetryState = _source.State;
        var guidance = telemetryState.Phase == SimulatorReadPhase.ConnectedFresh
            ? _engine.Evaluate(_flightPlan, telemetryState.Snapshot!, activeLegIndex)
            : null;
        return new LiveNavigationState(telemetryState, activeLegIndex, guidance);
    }

    private void Publish(LiveNavigationState state)
    {
        _state = state;
        StateChanged?.Invoke(state);
    }
}
