/*
 * Serializes every change to one PassageSession through a bounded command queue, and publishes the
 * resulting states, commit receipts and diagnostics to subscribers outside the lock. There are
 * three ways to build it: a source-driven host that turns simulator telemetry into untrustworthy
 * eligibility, a synthetic direct-replay host, and an ordered host that shares an
 * OrderedTelemetryBoundary's gate and accepts deliveries numbered by consecutive ordinals. Each
 * submission carries a generation token, and Reset installs a new token so that input queued for
 * an earlier run is fenced. The first thread to enter Drain processes the queue for everyone. It
 * publishes any pending failure before further commands and applies a newer boundary barrier
 * before stale deliveries. Failures latch a fault through CloseGate, which keeps later input
 * untrustworthy until Reset clears it, and a ReplacementRequired fault makes Process refuse every
 * command.
 */
using System.Diagnostics.CodeAnalysis;

namespace CalveNex.NavCue.Core;

/// <summary>Mandatory serialization and reset fence around the single passage owner.</summary>
public sealed class LiveNavigationHost : IAsyncDisposable {
    /// <summary>
    /// Guards every mutable field here. For ordered hosts it is the boundary's Gate, so the
    /// boundary's UnderGate calls and this host's state share one monitor.
    /// </summary>
    private readonly object _sync;
    /// <summary>
    /// Commands in submission order, bounded by _capacity in Enqueue and consumed one at a time by
    /// the thread that owns the drain loop.
    /// </summary>
    private readonly Queue<Command> _commands = [];
    private readonly ISimulatorTelemetrySource _source;
    private readonly OrderedTelemetryBoundary _boundary;
    private readonly PassageSession _session;
    /// <summary>
    /// Created by the first DisposeAsync call; later calls return the same task, which
    /// FinishDisposal completes.
    /// </summary>
    private TaskCompletionSource _disposal;
    private readonly int _capacity;
    /// <summary>
    /// Identity of the current delivery generation. Commands whose token is not this exact
    /// reference are refused at enqueue and again at processing, and Reset and FinishDisposal
    /// replace it.
    /// </summary>
    private HostDeliveryToken _generation;
    private SyntheticSubscription _subscription;
    /// <summary>
    /// Highest boundary ordinal accepted into the queue; the next delivery is expected to be
    /// exactly one higher.
    /// </summary>
    private long _ingressOrdinal;
    /// <summary>
    /// Ordinal of the barrier captured at activation or reset; deliveries at or below it are
    /// refused.
    /// </summary>
    private long _initialBarrierOrdinal;
    /// <summary>
    /// Ordinal of the latest barrier or lifecycle record applied to the session; lifecycle
    /// deliveries at or below it are answered Obsolete, and only a newer barrier is re-applied.
    /// </summary>
    private long _appliedBarrierOrdinal;
    private Action<SimulatorReadState> _sourceHandler;
    private LiveNavigationHostState _state;
    /// <summary>
    /// Delivery whose completion waits until the pending failure is published, then receives a
    /// Faulted result; only the first one offered is kept.
    /// </summary>
    private SyntheticDelivery _failureDelivery;
    /// <summary>
    /// Latched fault. While it is set, eligibility and observations are passed as untrustworthy.
    /// CloseGate never overwrites a ReplacementRequired value, and only Reset clears it.
    /// </summary>
    private LiveNavigationHostDiagnostic _fault;
    /// <summary>
    /// Failure recorded under the lock and published by Drain before any further command runs; a
    /// ReplacementRequired cause replaces an earlier one.
    /// </summary>
    private LiveNavigationHostDiagnostic _pendingFailure;
    /// <summary>
    /// Number of causes merged into the pending failure, saturating at int.MaxValue; Drain appends
    /// it to the message when it exceeds one.
    /// </summary>
    private int _failureCauses;
    /// <summary>
    /// Pre-observation session state frozen after held restoration failed; once set, Capture
    /// publishes it instead of the live state and CloseGate stops touching eligibility.
    /// </summary>
    private PassageSessionState _replacementPublication;
    /// <summary>
    /// True while one thread owns the drain loop; other threads only enqueue, and their work is
    /// picked up by that loop.
    /// </summary>
    private bool _draining;
    /// <summary>
    /// Set by disposal or a failed constructor; it refuses new submissions and makes the drain loop
    /// finish disposal.
    /// </summary>
    private bool _stopping;
    private bool _disposed;
    private HostTestFailure _testFailure;
    /// <summary>
    /// Source-driven host. The handler is attached before the first eligibility read, so a change
    /// between the two still queues a command. The initial eligibility uses an Unknown phase and is
    /// never trustworthy.
    /// </summary>
    public LiveNavigationHost(ISimulatorTelemetrySource source, FlightPlan flightPlan,
        PassageBinding binding, int activeLegIndex, int maxPendingCommands)
        : this(flightPlan, binding, activeLegIndex, maxPendingCommands, source ?? throw new ArgumentNullException(nameof(source))) {
        lock (_sync) {
            // Holding the drain flag during setup means a handler fired on another thread only
            // queues its command, and the Drain below runs it after the session is initialized.
            _draining = true;
            _sourceHandler = CreateHandler(_generation);
            try {
                source.StateChanged += _sourceHandler;
                _session.SetEligibility(source.State, PassageSimulatorPhase.Unknown, false, false, binding);
                _state = Capture();
            }
            catch {
                // Stopping makes any handler still firing return without enqueueing; the
                // subscription and session are then torn down before rethrowing.
                _stopping = true;
                try { source.StateChanged -= _sourceHandler; } finally { _session.Dispose(); }
                throw;
            }
            finally { _draining = false; }
        }
        // Runs any source commands queued while construction held the drain flag.
        Drain();
    }
    /// <summary>
    /// Synthetic direct-replay host with neither source nor boundary; the activation, revision and
    /// epoch seeds pass straight to the session.
    /// </summary>
    internal LiveNavigationHost(FlightPlan flightPlan, PassageBinding binding,
        int activeLegIndex, int maxPendingCommands, long activation = 0, long authorityRevision = 0, long selectionEpoch = 0) : this(flightPlan,
        binding, activeLegIndex, maxPendingCommands, null, activation, authorityRevision, selectionEpoch) {
    }
    /// <summary>
    /// Ordered host. It registers a dormant subscription with the boundary and, for
    /// OrderedHostStart.Active, activates it at once under the shared gate; otherwise
    /// ActivateOrderedAsync has to activate it later.
    /// </summary>
    internal LiveNavigationHost(OrderedTelemetryBoundary boundary, FlightPlan flightPlan,
        PassageBinding binding, int activeLegIndex, int maxPendingCommands, OrderedHostStart start = OrderedHostStart.Active, long activation = 0, long authorityRevision = 0, long selectionEpoch = 0)
        : this(flightPlan, binding, activeLegIndex, maxPendingCommands, null, activation,
            authorityRevision, selectionEpoch, boundary ?? throw new ArgumentNullException(nameof(boundary))) {
        lock (_sync) {
            try {
                _subscription = boundary.PrepareDormantUnderGate(this, _generation);
                if (start == OrderedHostStart.Active) ActivateOrdered();
            }
            catch {
                // A prepared subscription is retired so the boundary keeps no registration for a
                // host whose construction failed.
                if (_subscription is not null) boundary.RetireUnderGate(_subscription);
                _session.Dispose();
                throw;
            }
        }
        Drain();
    }
    /// <summary>
    /// Common initialization. It throws ArgumentOutOfRangeException when maxPendingCommands is
    /// below 1, before the session is created; for example, 1 allows a single queued command.
    /// </summary>
    private LiveNavigationHost(FlightPlan flightPlan,
        PassageBinding binding, int activeLegIndex, int maxPendingCommands,
        ISimulatorTelemetrySource source, long activation = 0, long authorityRevision = 0, long selectionEpoch = 0,
        OrderedTelemetryBoundary boundary = null) {
        ArgumentOutOfRangeException.ThrowIfLessThan(maxPendingCommands, 1);
        _boundary = boundary;
        _sync = boundary?.Gate ?? new object();
        _session = new PassageSession(
            flightPlan, binding, activeLegIndex, activation, authorityRevision, selectionEpoch);
        _source = source;
        _capacity = maxPendingCommands;
        _generation = new HostDeliveryToken(binding);
        _state = Capture();
    }
    public event Action<LiveNavigationHostState> StateChanged;
    public event Action<PassageCommitReceipt> PassageCommitted;
    public event Action<LiveNavigationHostDiagnostic> Diagnostic;
    public LiveNavigationHostState State { get { lock (_sync) { ObjectDisposedException.ThrowIf(_disposed, this); return _state; } } }
    /// <summary>
    /// With userValidation set, an ArgumentException that leaves the session state reference
    /// unchanged fails only this task and does not close the gate.
    /// </summary>
    public Task<LiveNavigationHostState> SelectLegAsync(int activeLegIndex) => Submit(() => {
        _session.SelectLeg(activeLegIndex); return null;
    }, userValidation: true);
    /// <summary>
    /// Keeps telemetry and phase and passes trustworthiness through only while no fault is latched,
    /// so changing the pause flag cannot restore trust after a failure.
    /// </summary>
    public Task<LiveNavigationHostState> SetNavigationPausedAsync(bool paused) => Submit(() => {
        var before = _session.State; var e = before.Eligibility;
        _session.SetEligibility(e.Telemetry, e.SimulatorPhase, paused,
            _fault is null && e.MetadataAndDeliveryTrustworthy, before.Binding);
        return null;
    });
    public Task<LiveNavigationHostState> ResetAsync(string sessionRunIdentity, int activeLegIndex)
        => Submit(() => { Reset(sessionRunIdentity, activeLegIndex); return null; }, userValidation: true);
    internal Task<LiveNavigationHostState> ActivateOrderedAsync() {
        RequireSynthetic();
        if (_boundary is null) throw new InvalidOperationException("This host has no ordered boundary.");
        return Submit(() => {
            ActivateOrdered();
            return null;
        });
    }
    /// <summary>
    /// Does nothing once the subscription is active. Otherwise it seeds eligibility from the
    /// boundary barrier without trust and sets all three ordinals to the barrier ordinal. For
    /// example, barrier 40 makes 41 the next expected delivery, and 42 arriving first latches loss.
    /// </summary>
    private void ActivateOrdered() {
        _boundary.AssertGate();
        if (_subscription.Active) return;
        _boundary.ValidateActivationUnderGate(_subscription);
        var barrier = _boundary.CaptureBarrierUnderGate();
        _session.SetEligibility(barrier.Status.Telemetry, barrier.Status.SimulatorPhase,
            _session.State.Eligibility.NavigationPaused, false, _generation.Binding);
        _ingressOrdinal = _initialBarrierOrdinal = _appliedBarrierOrdinal = barrier.Ordinal;
        _boundary.ActivatePreparedUnderGate(_subscription);
        // Loss already latched on the subscription is reserved as a failure, which the next drain
        // pass publishes.
        if (_subscription.LossLatched)
            ReserveBoundaryFailureUnderGate(_subscription, new(LiveNavigationHostDiagnosticKind.DeliveryLoss,
                "Unrepaired delivery loss at initialization barrier.", _generation.Binding));
        _state = Capture();
    }
    /// <summary>
    /// Synthetic input has to carry this token; it goes stale after Reset or disposal.
    /// </summary>
    internal HostDeliveryToken CaptureDeliveryToken() {
        lock (_sync) { ObjectDisposedException.ThrowIf(_stopping, this); return _generation; }
    }
    internal HostTestFailure TestFailure { set { lock (_sync) { RequireSynthetic(); _testFailure = value; } } }
    internal Task<LiveNavigationHostState> ObserveSyntheticAsync(HostDeliveryToken token,
        PassageObservation observation, bool trustworthy = true) {
        // Direct replay requires no source and no boundary; ordered hosts take observations only
        // through boundary deliveries.
        RequireDirectReplay();
        return Submit(() => Observe(observation, trustworthy), token);
    }
    internal Task<LiveNavigationHostState> SetSyntheticEligibilityAsync(HostDeliveryToken token,
        SimulatorReadState telemetry, PassageSimulatorPhase phase, bool trustworthy) {
        RequireDirectReplay();
        return Submit(() => {
            var before = _session.State;
            _session.SetEligibility(telemetry, phase, before.Eligibility.NavigationPaused,
                trustworthy && _fault is null, token.Binding);
            return null;
        }, token);
    }
    internal Task<LiveNavigationHostState> ReportSyntheticLossAsync(HostDeliveryToken token) {
        RequireDirectReplay();
        return Submit(() => {
            // Closing the gate latches a DeliveryLoss fault that stays until Reset.
            CloseGate(new(LiveNavigationHostDiagnosticKind.DeliveryLoss,
                "Synthetic producer reported continuity loss; reset is required.", token.Binding));
            return null;
        }, token);
    }
    private void RequireSynthetic() {
        if (_source is not null) throw new InvalidOperationException(
            "Production compatibility hosts cannot accept synthetic passage input.");
    }
    private void RequireDirectReplay() {
        RequireSynthetic();
        if (_boundary is not null) throw new InvalidOperationException(
            "Ordered hosts require boundary certification; direct replay is forbidden.");
    }
    [MemberNotNull(nameof(_boundary))]
    private void RequireOrderedGate() {
        RequireSynthetic();
        if (_boundary is null) throw new InvalidOperationException("This host has no ordered boundary.");
        _boundary.AssertGate();
    }
    /// <summary>
    /// True only when the host is not stopping, holds no latched or pending failure, and
    /// registration is the current subscription whose token is the current generation bound to the
    /// session's binding.
    /// </summary>
    internal bool CanCertifyBoundaryUnderGate(SyntheticSubscription registration) {
        RequireOrderedGate();
        return !_stopping && _fault is null && _pendingFailure is null &&
            ReferenceEquals(registration, _subscription) &&
            ReferenceEquals(registration.Token, _generation) &&
            registration.Token.Binding == _session.State.Binding;
    }
    internal TaskCompletionSource<SyntheticDeliveryResult> PendingBoundaryFailureUnderGate() {
        RequireOrderedGate(); return _failureDelivery?.CompletionSource;
    }
    /// <summary>
    /// Runs under the shared gate. It checks ordinal continuity before queueing, so gaps and loss
    /// records latch a failure instead of being renumbered.
    /// </summary>
    internal void EnqueueBoundaryUnderGate(SyntheticSubscription registration,
        SyntheticDelivery delivery) {
        RequireOrderedGate();
        if (_stopping || !ReferenceEquals(_subscription, registration) ||
            !registration.Active || registration.Retired) {
            delivery.CompletionSource.TrySetException(
                new InvalidOperationException("Retired boundary subscription.")); return;
        }
        // Duplicate and pre-barrier deliveries are refused without moving the ingress ordinal.
        if (delivery.Ordinal <= _ingressOrdinal || delivery.Ordinal <= _initialBarrierOrdinal) {
            delivery.CompletionSource.TrySetException(
                new InvalidOperationException("Delivery already accounted or predates barrier.")); return;
        }
        // A gap still admits the delivery, after reserving a loss failure. For example, ingress 5
        // and delivery 8 reserves a failure, then ingress becomes 8.
        if (delivery.Ordinal - _ingressOrdinal != 1) {
            _boundary.MarkLossUnderGate(registration);
            ReserveBoundaryFailureUnderGate(registration, new(
                LiveNavigationHostDiagnosticKind.DeliveryLoss,
                $"Missing ordinal before delivery {delivery.Ordinal}; no renumbering is permitted.",
                registration.Token.Binding));
        }
        _ingressOrdinal = delivery.Ordinal;
        // Loss records are not queued; the failure is reserved with this delivery as the one to
        // answer when it is published.
        if (delivery.Record.Kind == SyntheticRecordKind.Loss) {
            _boundary.MarkLossUnderGate(registration);
            ReserveBoundaryFailureUnderGate(registration, new(
                LiveNavigationHostDiagnosticKind.DeliveryLoss,
                $"Delivery {delivery.Ordinal}: {delivery.Record.Reason}", registration.Token.Binding),
                delivery); return;
        }
        Enqueue(new(registration.Token, () => ProcessBoundaryRecord(registration, delivery), null,
            false, registration, delivery));
    }
    /// <summary>
    /// Records a failure for Drain to publish, merging it with any already pending and latching
    /// loss on the subscription.
    /// </summary>
    internal void ReserveBoundaryFailureUnderGate(SyntheticSubscription registration,
        LiveNavigationHostDiagnostic diagnostic, SyntheticDelivery delivery = null) {
        RequireOrderedGate();
        // After disposal, or for a superseded subscription, nothing is recorded and the delivery
        // fails with ObjectDisposedException.
        if (_stopping || !ReferenceEquals(_subscription, registration)) {
            delivery?.CompletionSource.TrySetException(new ObjectDisposedException(nameof(LiveNavigationHost)));
            return;
        }
        registration.LossLatched = true;
        if (_failureCauses < int.MaxValue) _failureCauses++;
        if (_pendingFailure is null || diagnostic.Kind == LiveNavigationHostDiagnosticKind.ReplacementRequired)
            _pendingFailure = diagnostic;
        _failureDelivery ??= delivery;
    }
    internal void DrainBoundary() {
        RequireSynthetic();
        if (_boundary is null) throw new InvalidOperationException("This host has no ordered boundary.");
        // Drain publishes outside the lock, which cannot happen while the caller still holds the
        // shared monitor.
        if (Monitor.IsEntered(_sync)) throw new InvalidOperationException("Boundary drain must run outside the shared monitor.");
        Drain();
    }
    /// <summary>
    /// Lifecycle records replace telemetry and phase without trust and advance the applied barrier
    /// ordinal. Observations are certified first and observed with trust only when the certificate
    /// belongs to the current generation.
    /// </summary>
    private PassageCommitReceipt ProcessBoundaryRecord(SyntheticSubscription registration, SyntheticDelivery delivery) {
        _boundary.AssertGate();
        var record = delivery.Record;
        if (record.Kind is not SyntheticRecordKind.Observation) {
            _session.SetEligibility(record.Status.Telemetry, record.Status.SimulatorPhase,
                _session.State.Eligibility.NavigationPaused, false, registration.Token.Binding);
            _appliedBarrierOrdinal = record.Ordinal; return null;
        }
        var audit = _boundary.BeginTransactionAuditUnderGate(delivery);
        try {
            var certified = _boundary.TryCertifyUnderGate(registration, delivery, out var certificate);
            if (audit is not null) audit.Certified = certified;
            _boundary.RecordTransactionPhase(audit, SyntheticTransactionPhase.Certification);
            var before = _session.State;
            // An uncertified observation must be checked before it is applied, because the barrier
            // restoration that follows needs spare counter capacity.
            if (!certified) PreflightHeldRestoration(before, record.Observation);
            var outcome = Observe(record.Observation, certified && ReferenceEquals(certificate.Token, _generation), audit);
            // An uncertified observation that still changed the session is followed by the current
            // barrier, so held input does not leave stale eligibility in place.
            if (!certified && !ReferenceEquals(before, _session.State)) {
                try {
                    _boundary.InjectHeldRestorationFailureUnderGate();
                    ApplyCurrentBarrier();
                }
                catch {
                    // If restoration fails, the pre-observation state becomes the published state
                    // and the fault escalates to ReplacementRequired.
                    _replacementPublication = before;
                    _fault = new(LiveNavigationHostDiagnosticKind.ReplacementRequired,
                        "Current eligibility restoration failed; authority replacement is required.", before.Binding);
                    throw;
                }
            }
            return outcome;
        }
        finally { _boundary.EndTransactionAuditUnderGate(); }
    }
    /// <summary>
    /// Returns early while both counters are at most long.MaxValue - 2. Otherwise it evaluates the
    /// observation on a scratch detector; if the detector state would change, it latches
    /// ReplacementRequired and throws before the session is touched. For example, revision
    /// long.MaxValue - 1 reaches the scratch check.
    /// </summary>
    private void PreflightHeldRestoration(PassageSessionState before, PassageObservation observation) {
        _boundary.AssertGate();
        if (before.AuthorityRevision <= long.MaxValue - 2 && before.DetectorState.SelectionEpoch <= long.MaxValue - 2) return;
        var detector = new WaypointPassageDetector(before.FlightPlan, before.Binding.RouteInstanceIdentity);
        if (ReferenceEquals(detector.Evaluate(before.DetectorState, observation with {
            NavigationPaused = before.Eligibility.NavigationPaused }).State, before.DetectorState)) return;
        _fault = new(LiveNavigationHostDiagnosticKind.ReplacementRequired,
            "Insufficient session counter capacity for held observation and current eligibility restoration.",
            before.Binding);
        throw new OverflowException(_fault.Message);
    }
    private void ApplyCurrentBarrier() {
        _boundary.AssertGate();
        var barrier = _boundary.CaptureBarrierUnderGate();
        var before = _session.State;
        _session.SetEligibility(barrier.Status.Telemetry, barrier.Status.SimulatorPhase,
            before.Eligibility.NavigationPaused, false, before.Binding);
        _appliedBarrierOrdinal = barrier.Ordinal;
    }
    /// <summary>
    /// Decides, before the head command runs, whether the boundary's newer barrier has to be
    /// applied first. It returns null after replacement is required, and for non-boundary or stale
    /// commands, certifiable observations, barriers already applied, or a lifecycle delivery that
    /// is itself the barrier. Otherwise the barrier is published as its own batch while the command
    /// stays at the queue head for the next pass.
    /// </summary>
    private Batch PrepareBoundaryBarrier(Command command) {
        if (_fault?.Kind == LiveNavigationHostDiagnosticKind.ReplacementRequired ||
            _boundary is not { } boundary || command.Delivery is not { } delivery ||
            !ReferenceEquals(command.Subscription, _subscription) || !ReferenceEquals(command.Token, _generation)) return null;
        var barrier = boundary.CaptureBarrierUnderGate();
        if ((delivery.Record.Kind == SyntheticRecordKind.Observation &&
            boundary.CanCertifyUnderGate(command.Subscription, delivery)) ||
            barrier.Ordinal <= _appliedBarrierOrdinal ||
            (delivery.Record.Kind != SyntheticRecordKind.Observation && delivery.Ordinal == barrier.Ordinal)) return null;
        try { ApplyCurrentBarrier(); }
        catch (Exception exception) {
            // Ordered lifecycle input is never consumed by a stale observation. If the
            // barrier itself cannot be applied, closure latches a reset-required fault.
            CloseGate(new(LiveNavigationHostDiagnosticKind.ProcessingFailure,
                exception.Message, _generation.Binding));
            // Advancing the ordinal even after a failure keeps the next pass from retrying the
            // same barrier without end.
            _appliedBarrierOrdinal = barrier.Ordinal;
        }
        _state = Capture();
        return new Batch(_state, null, null, null, _fault, true, null, null, null);
    }
    /// <summary>
    /// The handler captures its generation's token, so events reaching a handler from an earlier
    /// generation are dropped.
    /// </summary>
    private Action<SimulatorReadState> CreateHandler(HostDeliveryToken token)
        => _ => SubmitSource(token);
    /// <summary>
    /// Each accepted event queues a command that reads the source's state when it runs rather than
    /// using the event argument, and never marks that state trustworthy.
    /// </summary>
    private void SubmitSource(HostDeliveryToken token) {
        lock (_sync) {
            if (_stopping || !ReferenceEquals(token, _generation)) return;
            Enqueue(new(token, () => {
                var before = _session.State;
                _session.SetEligibility(_source.State, PassageSimulatorPhase.Unknown,
                    before.Eligibility.NavigationPaused, false, token.Binding);
                return null;
            }, null, false));
        }
        Drain();
    }
    /// <summary>
    /// RunContinuationsAsynchronously keeps awaiting code from running inline on the draining
    /// thread when Drain completes the task.
    /// </summary>
    private Task<LiveNavigationHostState> Submit(Func<PassageCommitReceipt> operation,
        HostDeliveryToken token = null, bool userValidation = false) {
        var completion = new TaskCompletionSource<LiveNavigationHostState>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        lock (_sync) {
            if (_stopping) completion.SetException(new ObjectDisposedException(nameof(LiveNavigationHost)));
            else Enqueue(new(token ?? _generation, operation, completion, userValidation));
        }
        Drain();
        return completion.Task;
    }
    /// <summary>
    /// Called under the lock. Input from a stale generation fails at once and never occupies queue
    /// capacity.
    /// </summary>
    private void Enqueue(Command command) {
        if (!ReferenceEquals(command.Token, _generation) ||
            command.Token.Binding != _session.State.Binding) {
            command.Completion?.SetException(new InvalidOperationException(
                "Input belongs to a retired delivery generation.")); return;
        }
        // The overflowing command is dropped rather than queued. For example, capacity 4 with 4
        // queued fails the fifth and records a QueueOverflow failure that the next drain pass
        // publishes.
        if (_commands.Count >= _capacity) {
            _pendingFailure ??= new(LiveNavigationHostDiagnosticKind.QueueOverflow,
                "Host command capacity exceeded; continuity is lost and reset is required.", command.Token.Binding);
            command.Completion?.SetException(new InvalidOperationException("Host command capacity exceeded."));
            command.Delivery?.CompletionSource.TrySetException(new InvalidOperationException("Host command capacity exceeded."));
            if (_boundary is { } boundary && _subscription is { } registration) {
                boundary.MarkLossUnderGate(registration);
                ReserveBoundaryFailureUnderGate(registration, _pendingFailure);
            } return;
        }
        _commands.Enqueue(command);
    }
    /// <summary>
    /// Single-consumer loop. Each pass picks, under the lock, one of: disposal, a pending failure,
    /// a barrier batch, or the head command. It then publishes and completes tasks outside the
    /// lock, so subscribers can submit again without deadlocking.
    /// </summary>
    private void Drain() {
        lock (_sync) {
            if (_draining || _disposed) return;
            _draining = true;
        }
        while (true) {
            Batch batch = null;
            lock (_sync) {
                if (_stopping) {
                    FinishDisposal();
                    _draining = false;
                    break;
                }
                // A pending failure takes priority over queued commands, so nothing runs between a
                // failure and its publication.
                if (_pendingFailure is { } failure) {
                    _pendingFailure = null;
                    // For example, three merged causes produce a message ending with "(3 pending
                    // failure causes.)".
                    if (_failureCauses > 1)
                        failure = failure with {
                            Message = $"{failure.Message} ({_failureCauses} pending failure causes.)"
                        };
                    CloseGate(failure);
                    // Ordered hosts re-apply the current barrier after closing the gate; if that
                    // fails, the fault escalates to ReplacementRequired.
                    if (_boundary is not null) {
                        try { ApplyCurrentBarrier(); }
                        catch (Exception exception) {
                            _fault = new(LiveNavigationHostDiagnosticKind.ReplacementRequired,
                                exception.Message, _generation.Binding);
                        }
                    }
                    _state = Capture();
                    batch = new(_state, null, null, null, _fault, true, null,
                        _failureDelivery, null);
                    _failureDelivery = null;
                    _failureCauses = 0;
                } else if (_commands.TryPeek(out var peeked)) {
                    batch = PrepareBoundaryBarrier(peeked);
                    if (batch is null) {
                        _commands.Dequeue();
                        batch = Process(peeked);
                    }
                }
                else { _draining = false; break; }
            }
            // A null batch means the pass completed its command directly or had nothing to
            // publish.
            if (batch is null) continue;
            batch = Publish(batch);
            if (batch.Error is { } error) batch.Command?.Completion?.TrySetException(error);
            else batch.Command?.Completion?.TrySetResult(batch.State);
            // Deliveries with no error get their admission, defaulting to Held, while a fault in
            // the published state reports Faulted instead.
            if (batch.Command?.Delivery is { } delivery)
                if (batch.Error is { } deliveryError) delivery.CompletionSource.TrySetException(deliveryError);
                else delivery.CompletionSource.TrySetResult(new SyntheticDeliveryResult(
                    delivery.Ordinal, batch.State.Fault is null ? batch.Admission ?? SyntheticAdmissionDisposition.Held :
                    SyntheticAdmissionDisposition.Faulted, batch.State, batch.Diagnostic, batch.AdmissionReason));
            if (batch.FailureDelivery is { } failureDelivery)
                failureDelivery.CompletionSource.TrySetResult(new SyntheticDeliveryResult(
                    failureDelivery.Ordinal, SyntheticAdmissionDisposition.Faulted, batch.State, batch.Diagnostic, null));
        }
    }
    /// <summary>
    /// Runs one command under the lock and returns what to publish, or null when the command was
    /// answered directly.
    /// </summary>
    private Batch Process(Command command) {
        // Checked again because a Reset processed after this command was queued replaces the
        // generation.
        if (!ReferenceEquals(command.Token, _generation) ||
            command.Token.Binding != _session.State.Binding) {
            command.Completion?.TrySetException(new InvalidOperationException(
                "Input belongs to a retired delivery generation."));
            command.Delivery?.CompletionSource.TrySetException(new InvalidOperationException(
                "Input belongs to a retired delivery generation."));
            return new Batch(_state, null, null, null, new(
                LiveNavigationHostDiagnosticKind.RetiredInput,
                "Queued old-run input was fenced.", command.Token.Binding), false);
        }
        // Once replacement is required, every command, Reset included, fails without running.
        if (_state.Gate == LiveNavigationHostGate.ReplacementRequired) {
            command.Completion?.TrySetException(new InvalidOperationException(
                "Authority replacement is required."));
            command.Delivery?.CompletionSource.TrySetException(new InvalidOperationException(
                "Authority replacement is required."));
            return null;
        }
        // Lifecycle deliveries already covered by an applied barrier are answered Obsolete without
        // publishing state.
        if (command.Delivery is { } ordered && ordered.Record.Kind != SyntheticRecordKind.Observation &&
            ordered.Ordinal <= _appliedBarrierOrdinal) return new Batch(_state, null, command, null,
                new(LiveNavigationHostDiagnosticKind.RetiredInput,
                    $"Lifecycle delivery {ordered.Ordinal} retired by barrier {_appliedBarrierOrdinal}.",
                    command.Token.Binding), false, SyntheticAdmissionDisposition.Obsolete);
        // Only boundary deliveries carry a Delivery, so the boundary is present here; no denial
        // reason means Held, and any reason means Rejected.
        var admissionReason = command.Delivery is null ? null : _boundary.CertificationDenialUnderGate(
            command.Subscription, command.Delivery);
        SyntheticAdmissionDisposition? admission = command.Delivery is null ? null :
            admissionReason is null ? SyntheticAdmissionDisposition.Held : SyntheticAdmissionDisposition.Rejected;
        var beforeOperation = _session.State;
        PassageCommitReceipt outcome = null;
        Exception error = null;
        LiveNavigationHostDiagnostic operationDiagnostic = null;
        try { outcome = command.Operation(); }
        catch (ArgumentException exception)
            when (command.UserValidation && ReferenceEquals(beforeOperation, _session.State)) {
            command.Completion?.TrySetException(exception);
            return null;
        }
        catch (Exception exception) {
            error = exception;
            operationDiagnostic = new(LiveNavigationHostDiagnosticKind.ProcessingFailure,
                exception.Message, _session.State.Binding);
            CloseGate(operationDiagnostic);
        }
        var afterOperation = _session.State;
        // If the operation latched a fault different from the one last published, that fault is
        // reported as the diagnostic.
        if (!ReferenceEquals(_state.Fault, _fault)) operationDiagnostic = _fault ?? operationDiagnostic;
        // An operation that changed neither the session nor the fault completes immediately with
        // the current state; a delivery among them is answered Obsolete.
        if (ReferenceEquals(beforeOperation, afterOperation) && error is null &&
            ReferenceEquals(_state.Fault, _fault)) {
            command.Completion?.TrySetResult(_state);
            return command.Delivery is null ? null : new Batch(_state, null, command, null, null, false,
                SyntheticAdmissionDisposition.Obsolete);
        }
        _state = Capture();
        return new Batch(_state, outcome, command, error, operationDiagnostic,
            true, _fault is null ? admission : SyntheticAdmissionDisposition.Faulted, null, admissionReason);
    }
    /// <summary>
    /// Applies the observation with the host's own pause flag. It commits only a transition request
    /// that this observation newly raised while no fault is latched.
    /// </summary>
    private PassageCommitReceipt Observe(PassageObservation observation, bool trustworthy,
        SyntheticTransactionAudit audit = null) {
        var before = _session.State;
        _boundary?.RecordTransactionPhase(audit, SyntheticTransactionPhase.BeforeObserve);
        var observed = _session.Observe(
            observation with { NavigationPaused = before.Eligibility.NavigationPaused },
            trustworthy && _fault is null, before.Binding);
        _boundary?.RecordTransactionPhase(audit, SyntheticTransactionPhase.AfterObserve);
        var request = !ReferenceEquals(before, observed) && _fault is null &&
            observed.Coordination.Disposition == PassageDisposition.TransitionRequested &&
            observed.Coordination.OutstandingRequest is { } committed &&
            committed != before.Coordination.OutstandingRequest
            ? observed.Coordination.OutstandingRequest : null;
        if (request is null) return null;
        try {
            Inject(HostTestFailure.BeforeCommit);
            _boundary?.RecordTransactionPhase(audit, SyntheticTransactionPhase.BeforeCommit);
            var commit = _session.Commit(request);
            _boundary?.RecordTransactionPhase(audit, SyntheticTransactionPhase.AfterCommit);
            Inject(HostTestFailure.AfterCommit);
            if (commit.Disposition != PassageDisposition.Committed)
                throw new InvalidOperationException("The newly admitted request could not commit.");
            return commit.NewOutcome;
        }
        catch (Exception exception) {
            _session.RequireReconciliation(request);
            var result = _session.Reconcile(true);
            CloseGate(new(LiveNavigationHostDiagnosticKind.ProcessingFailure,
                exception.Message, before.Binding));
            // An already-started owner publication is authoritative.
            if (result.Receipt is { } receipt) return receipt;
            throw;
        }
    }
    /// <summary>
    /// Builds a new generation token on the same route with the new run identity. Generation,
    /// subscription or handler, and latched failures change only after the session reset succeeds.
    /// </summary>
    private void Reset(string runIdentity, int legIndex) {
        var binding = new PassageBinding(runIdentity, _session.State.Binding.RouteInstanceIdentity);
        var replacement = new HostDeliveryToken(binding);
        // Ordered path: the new subscription is prepared and validated against the old one before
        // the session resets; on failure it is retired and the old one stays active.
        if (_boundary is not null) {
            var registration = _boundary.PrepareDormantUnderGate(this, replacement);
            OrderedSubscriptionBarrier barrier;
            try {
                _boundary.ValidateActivationUnderGate(registration, _subscription, true);
                barrier = _boundary.CaptureBarrierUnderGate();
                _session.Reset(runIdentity, legIndex);
            }
            catch { _boundary.RetireUnderGate(registration); throw; }
            _boundary.ActivatePreparedUnderGate(registration, _subscription);
            _generation = replacement; _subscription = registration;
            // Ordinals restart from the new barrier, so input numbered for the previous
            // subscription is refused.
            _ingressOrdinal = _initialBarrierOrdinal = _appliedBarrierOrdinal = barrier.Ordinal;
            _fault = null; _pendingFailure = null; _failureDelivery = null; _failureCauses = 0;
            return;
        }
        // Source path: the new handler is attached before the session reset and the old one
        // detached only afterwards, so no change goes unobserved in between.
        var previousHandler = _sourceHandler;
        var handler = _source is null ? null : CreateHandler(replacement);
        try {
            if (handler is not null) _source.StateChanged += handler;
            _session.Reset(runIdentity, legIndex);
        }
        catch {
            if (handler is not null) _source.StateChanged -= handler;
            throw;
        }
        _generation = replacement; _sourceHandler = handler;
        _fault = null;
        _pendingFailure = null;
        if (previousHandler is not null) _source.StateChanged -= previousHandler;
    }
    /// <summary>
    /// Keeps a ReplacementRequired fault over the new diagnostic, latches loss on the ordered
    /// subscription, and withdraws trust from eligibility. If withdrawing trust fails, the fault
    /// escalates to ReplacementRequired.
    /// </summary>
    private void CloseGate(LiveNavigationHostDiagnostic diagnostic) {
        _fault = _fault?.Kind == LiveNavigationHostDiagnosticKind.ReplacementRequired ? _fault : diagnostic;
        if (_boundary is not null && _subscription is { } registration)
            registration.LossLatched = true;
        if (_replacementPublication is not null) return;
        var before = _session.State;
        try {
            _session.SetEligibility(before.Eligibility.Telemetry,
                before.Eligibility.SimulatorPhase, before.Eligibility.NavigationPaused,
                false, before.Binding);
        }
        catch (Exception exception) {
            _fault = new(LiveNavigationHostDiagnosticKind.ReplacementRequired,
                "Safe invalidation failed: " + exception.Message, before.Binding);
        }
    }
    /// <summary>
    /// Builds the published snapshot from the frozen replacement state when present, else the live
    /// session state, paired with the latched fault.
    /// </summary>
    private LiveNavigationHostState Capture() {
        var passage = _replacementPublication ?? _session.State;
        // Precedence: ReplacementRequired, then Faulted; source-driven hosts otherwise report
        // CompatibilityInhibited, and synthetic hosts report eligibility.
        var gate = _fault?.Kind == LiveNavigationHostDiagnosticKind.ReplacementRequired ?
            LiveNavigationHostGate.ReplacementRequired :
            _fault is not null ? LiveNavigationHostGate.Faulted :
            _source is not null ? LiveNavigationHostGate.CompatibilityInhibited :
            passage.Eligible ? LiveNavigationHostGate.SyntheticReady : LiveNavigationHostGate.Inhibited;
        return new(passage, gate, _fault);
    }
    /// <summary>
    /// Runs outside the lock. A failure at the publication injection point closes the gate, and the
    /// recaptured state is published in place of the batch's state. StateChanged is raised before
    /// PassageCommitted, and the diagnostic last.
    /// </summary>
    private Batch Publish(Batch batch) {
        if (batch.PublishState) {
            try { lock (_sync) Inject(HostTestFailure.BeforePublication); }
            catch (Exception exception) {
                lock (_sync) {
                    CloseGate(new(LiveNavigationHostDiagnosticKind.PublicationFailure,
                        exception.Message, batch.State.Passage.Binding));
                    _state = Capture();
                    batch = batch with { State = _state, Diagnostic = _fault };
                }
            }
            Notify(StateChanged, batch.State, batch.State.Passage.Binding);
            if (batch.Outcome is { } outcome)
                Notify(PassageCommitted, outcome, batch.State.Passage.Binding);
        }
        if (batch.Diagnostic is { } diagnostic) NotifyDiagnostic(diagnostic);
        return batch;
    }
    /// <summary>
    /// Invokes each subscriber separately, so one throwing handler neither skips the rest nor
    /// escapes into the drain loop.
    /// </summary>
    private void Notify<T>(Action<T> handlers, T value, PassageBinding binding) {
        if (handlers is null) return;
        foreach (var handler in handlers.GetInvocationList().Cast<Action<T>>()) {
            try { handler(value); }
            // A callback must not delete committed state. Convert it to a reported fault.
            catch (Exception exception) {
                NotifyDiagnostic(new(LiveNavigationHostDiagnosticKind.SubscriberFailure,
                    exception.Message, binding));
            }
        }
    }
    /// <summary>
    /// Reads the event once, then discards exceptions from each handler so a failing subscriber
    /// cannot stop the others or the drain loop.
    /// </summary>
    private void NotifyDiagnostic(LiveNavigationHostDiagnostic diagnostic) {
        var handlers = Diagnostic;
        if (handlers is null) return;
        foreach (var handler in handlers.GetInvocationList().Cast<Action<LiveNavigationHostDiagnostic>>()) {
            try { handler(diagnostic); } catch (Exception) { }
        }
    }
    /// <summary>
    /// One-shot: the armed point is cleared before throwing, so the next pass through the same
    /// point continues normally.
    /// </summary>
    private void Inject(HostTestFailure point) {
        if (_testFailure != point) return;
        _testFailure = HostTestFailure.None;
        throw new InvalidOperationException($"Injected synthetic failure: {point}.");
    }
    /// <summary>
    /// The first call stops intake, retires the ordered subscription, and fails every queued
    /// command and held failure delivery with ObjectDisposedException. Later calls return the same
    /// task, which the drain loop completes, either here or on the thread that is already draining.
    /// </summary>
    public ValueTask DisposeAsync() {
        Task disposal;
        lock (_sync) {
            if (_disposal is null) {
                _disposal = new(TaskCreationOptions.RunContinuationsAsynchronously);
                _stopping = true;
                if (_boundary is not null && _subscription is { } registration)
                    _boundary.RetireUnderGate(registration);
                while (_commands.TryDequeue(out var queued)) {
                    queued.Completion?.TrySetException(new ObjectDisposedException(nameof(LiveNavigationHost)));
                    queued.Delivery?.CompletionSource.TrySetException(new ObjectDisposedException(nameof(LiveNavigationHost)));
                }
                _failureDelivery?.CompletionSource.TrySetException(new ObjectDisposedException(nameof(LiveNavigationHost)));
                _failureDelivery = null; _pendingFailure = null;
            }
            disposal = _disposal.Task;
        }
        Drain();
        return new(disposal);
    }
    /// <summary>
    /// Replacing the generation makes every earlier token stale. The session is disposed and all
    /// event subscriptions cleared even when detaching the source handler throws, in which case the
    /// disposal task carries the exception.
    /// </summary>
    private void FinishDisposal() {
        try {
            if (_sourceHandler is not null) _source.StateChanged -= _sourceHandler;
            _generation = new HostDeliveryToken(_session.State.Binding);
            _session.Dispose(); _disposed = true;
            StateChanged = null; PassageCommitted = null; Diagnostic = null;
            _disposal.TrySetResult();
        }
        catch (Exception exception) {
            _session.Dispose(); _disposed = true;
            StateChanged = null; PassageCommitted = null; Diagnostic = null;
            _disposal.TrySetException(exception);
        }
    }
    /// <summary>
    /// One queued unit of work. Subscription and Delivery are set only for ordered boundary input.
    /// </summary>
    private sealed record Command(HostDeliveryToken Token,
        Func<PassageCommitReceipt> Operation, TaskCompletionSource<LiveNavigationHostState> Completion,
        bool UserValidation, SyntheticSubscription Subscription = null, SyntheticDelivery Delivery = null);
    /// <summary>
    /// Result of one drain pass. When PublishState is false, only the diagnostic is reported, and
    /// FailureDelivery is answered Faulted after publication.
    /// </summary>
    private sealed record Batch(LiveNavigationHostState State, PassageCommitReceipt Outcome,
        Command Command, Exception Error, LiveNavigationHostDiagnostic Diagnostic,
        bool PublishState = true, SyntheticAdmissionDisposition? Admission = null,
        SyntheticDelivery FailureDelivery = null, string AdmissionReason = null);
}
