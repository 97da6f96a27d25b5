using System.Diagnostics;
using CalveNex.NavCue.Core;

namespace CalveNex.NavCue.Fsuipc7;

/// <summary>
/// Polls FSUIPC7 through one single-use transport per attempt. Its samples are advisory only:
/// the state never goes past ConnectedAwaitingSample, and a decoded sample is published as
/// <see cref="Fsuipc7Status.Advisory"/> with <see cref="AdvisoryChanged"/>.
/// </summary>
internal sealed class Fsuipc7TelemetrySource : ISimulatorTelemetrySource, IAsyncDisposable
{
    private readonly object _sync = new();
    private readonly Func<IFsuipc7Transport> _createTransport;
    private readonly TimeSpan _pollInterval;
    private readonly TimeSpan _retryDelay;
    private readonly bool _retry;
    private Fsuipc7Status _status = new(SimulatorReadState.Disconnected(), Fsuipc7Failure.None);
    private CancellationTokenSource? _stopping;
    private Task? _loop;
    private IFsuipc7Transport? _transport;
    private long _receiptSequence;

    /// <param name="pollInterval">Wait between reads; 250 ms when null.</param>
    /// <param name="retryDelay">Wait before a new attempt after a failed one; 2 s when null.</param>
    /// <param name="retry">Whether a refused connection or a worker failure is retried.</param>
    public Fsuipc7TelemetrySource(Func<IFsuipc7Transport> createTransport, TimeSpan? pollInterval,
        TimeSpan? retryDelay, bool retry)
    {
        _createTransport = createTransport ?? throw new ArgumentNullException(nameof(createTransport));
        _pollInterval = pollInterval ?? TimeSpan.FromMilliseconds(250);
        _retryDelay = retryDelay ?? TimeSpan.FromSeconds(2);
        _retry = retry;
    }

    public event Action<SimulatorReadState>? StateChanged;

    internal event Action<SimulatorReadState>? AdvisoryChanged;

    public SimulatorReadState State => Status.State;

    internal Fsuipc7Status Status { get { lock (_sync) return _status; } }

    internal bool IsAdvisoryCurrent(Fsuipc7AdvisorySample sample)
    {
        lock (_sync) return ReferenceEquals(_status.Advisory, sample);
    }

    public Task StartAsync()
    {
        CancellationToken token;
        lock (_sync)
        {
            if (_loop is { IsCompleted: false }) return Task.CompletedTask;
            // A worker whose exit was never confirmed must be cleaned up before another starts.
            if (_transport is not null)
                throw new InvalidOperationException("FSUIPC7 worker exit is not confirmed; stop before starting again.");
            _stopping = new CancellationTokenSource();
            token = _stopping.Token;
        }
        Publish(SimulatorReadState.Connecting(), Fsuipc7Failure.None, null);
        lock (_sync) _loop = Task.Run(() => RunAsync(token));
        return Task.CompletedTask;
    }

    public async Task StopAsync()
    {
        CancellationTokenSource? stopping;
        Task? loop;
        IFsuipc7Transport? transport;
        lock (_sync)
        {
            stopping = _stopping;
            loop = _loop;
            _stopping = null;
            _loop = null;
        }
        stopping?.Cancel();
        if (loop is not null) await loop.ConfigureAwait(false);
        stopping?.Dispose();
        lock (_sync) transport = _transport;
        try
        {
            if (transport is not null) await transport.CloseAsync().ConfigureAwait(false);
        }
        catch
        {
            // The transport is kept so that a later stop tries its cleanup again.
            Publish(SimulatorReadState.Disconnected(SimulatorDisconnectReason.Stopped), Fsuipc7Failure.CleanupUnconfirmed, null);
            throw;
        }
        lock (_sync) _transport = null;
        Publish(SimulatorReadState.Disconnected(SimulatorDisconnectReason.Stopped), Fsuipc7Failure.None, null);
    }

    public ValueTask DisposeAsync() => new(StopAsync());

    private async Task RunAsync(CancellationToken token)
    {
        try
        {
            while (true)
            {
                var failure = await AttemptAsync(token).ConfigureAwait(false);
                if (failure is Fsuipc7Failure.None or Fsuipc7Failure.DependencyUnavailable or
                    Fsuipc7Failure.CleanupUnconfirmed || !_retry)
                {
                    return;
                }
                await Task.Delay(_retryDelay, token).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
    }

    /// <summary>
    /// Runs one transport until it fails or the source stops. Returns the failure, or None when
    /// stopped; a stopped attempt leaves its transport for StopAsync to close.
    /// </summary>
    private async Task<Fsuipc7Failure> AttemptAsync(CancellationToken token)
    {
        IFsuipc7Transport? transport = null;
        Fsuipc7Failure failure;
        try
        {
            transport = _createTransport();
            lock (_sync) _transport = transport;
            await transport.OpenAsync(token).ConfigureAwait(false);
            var attempt = Guid.NewGuid();
            Publish(SimulatorReadState.ConnectedAwaitingSample(), Fsuipc7Failure.None, null);
            while (true)
            {
                var (candidate, rejection) = Fsuipc7Decoder.Decode(
                    await transport.ReadAsync(Fsuipc7Decoder.Offsets, token).ConfigureAwait(false));
                var advisory = rejection == Fsuipc7Rejection.None && candidate is { } reported
                    ? new Fsuipc7AdvisorySample(attempt, Interlocked.Increment(ref _receiptSequence),
                        Stopwatch.GetTimestamp(), reported)
                    : null;
                Publish(null, Fsuipc7Failure.None, advisory);
                await Task.Delay(_pollInterval, token).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            return Fsuipc7Failure.None;
        }
        catch (Fsuipc7OpenException)
        {
            failure = Fsuipc7Failure.ConnectionUnavailable;
        }
        catch (Exception exception) when (exception is NotSupportedException or FileNotFoundException)
        {
            failure = Fsuipc7Failure.DependencyUnavailable;
        }
        catch (Exception)
        {
            failure = Fsuipc7Failure.WorkerFailure;
        }
        try
        {
            if (transport is not null) await transport.CloseAsync().ConfigureAwait(false);
            lock (_sync) _transport = null;
        }
        catch (Exception)
        {
            failure = Fsuipc7Failure.CleanupUnconfirmed;
        }
        Publish(SimulatorReadState.Disconnected(failure == Fsuipc7Failure.DependencyUnavailable
            ? SimulatorDisconnectReason.DependencyUnavailable
            : SimulatorDisconnectReason.ConnectionLost), failure, null);
        return failure;
    }

    /// <summary>
    /// The state object is replaced only when its phase or reason changes, so the controller and
    /// the host can compare states by reference; a null state keeps the current one.
    /// </summary>
    private void Publish(SimulatorReadState? state, Fsuipc7Failure failure, Fsuipc7AdvisorySample? advisory)
    {
        SimulatorReadState current;
        bool stateChanged, advisoryChanged;
        lock (_sync)
        {
            var previous = _status;
            current = state is null || (state.Phase == previous.State.Phase &&
                state.DisconnectReason == previous.State.DisconnectReason) ? previous.State : state;
            stateChanged = !ReferenceEquals(current, previous.State);
            advisoryChanged = !ReferenceEquals(advisory, previous.Advisory);
            _status = new Fsuipc7Status(current, failure, advisory);
        }
        if (stateChanged) StateChanged?.Invoke(current);
        if (advisoryChanged) AdvisoryChanged?.Invoke(current);
    }
}
