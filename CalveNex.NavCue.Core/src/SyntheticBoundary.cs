/*
 * Turns telemetry candidates, lifecycle changes, rejections and loss declarations into ordinally
 * numbered records and hands each one to the active subscription's host queue. Each producer
 * operation takes the Gate monitor, checks counters, builds a record and delivery, commits
 * ordinal, head and status, and installs the delivery. It then releases the monitor before asking
 * the host to drain. Subscriptions move from dormant to active through prepare, validate and
 * activate calls made under the gate. Certification admits a delivery only if it is the current
 * head observation under a viable, repaired, active subscription. Optional transaction audits
 * stamp phases and flag producer records installed while an audit is open.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace CalveNex.NavCue.Core;

/// <summary>
/// One audit entry: the phase, whether the recording thread held Gate at that moment, its managed
/// thread id, and the boundary's last ordinal when stamped.
/// </summary>
internal readonly record struct SyntheticTransactionStamp(
    SyntheticTransactionPhase Phase,
    bool GateOwned,
    int ThreadId,
    long ProducerOrdinal);

/// <summary>
/// Fixed-size audit log; Record writes at Count and then advances it, so an audit holds at most
/// five stamps.
/// </summary>
internal sealed class SyntheticTransactionAudit
{
    internal SyntheticTransactionStamp[] Stamps { get; } = new SyntheticTransactionStamp[5];
    internal int Count { get; private set; }
    internal bool Certified { get; set; }
    /// <summary>
    /// Set by InstallUnderGate when any producer record is installed while this audit is the
    /// boundary's current one.
    /// </summary>
    internal bool ProducerInterleaved { get; set; }

    internal void Record(SyntheticTransactionStamp stamp) => Stamps[Count++] = stamp;
}

/// <summary>
/// Input to PublishObservation; a null Telemetry makes the record keep the boundary's previous
/// status instead of building one from this candidate.
/// </summary>
internal sealed record SyntheticTelemetryCandidate(
    SimulatorReadState Telemetry,
    PassageSimulatorPhase SimulatorPhase,
    TimeSpan MonotonicReceiptTime,
    double SimulatorTimeSeconds,
    bool Discontinuity,
    SyntheticTupleProof Proof,
    SyntheticCurrency Currency);

internal sealed class OrderedTelemetryBoundary
{
    /// <summary>
    /// Ordinal of the last installed record; each new record takes this plus one, and
    /// InstallUnderGate commits it.
    /// </summary>
    private long _ordinal;
    /// <summary>
    /// Current context: set by BeginContext (or the restoring constructor) and cleared by any
    /// disconnected reading; RequireContext and certification compare against it by reference.
    /// </summary>
    private SyntheticContext? _context;
    /// <summary>
    /// Last installed record; certification rejects any delivery whose record is no longer this
    /// head.
    /// </summary>
    private SyntheticRecord? _head;
    private SyntheticSubscription? _active;
    private SyntheticSubscription? _dormant;
    /// <summary>
    /// Latched by EnsureAllocation and never cleared here; once set, every allocating call throws
    /// and RepairSyntheticDelivery refuses.
    /// </summary>
    private bool _exhausted;
    private OrderedBoundaryTestFailure _testFailure;
    private bool _auditTransactions;
    private SyntheticTransactionAudit? _transactionAudit;
    internal object Gate { get; } = new();
    internal object ReceiptDomain { get; } = new();
    /// <summary>
    /// Epoch and sequence start at -1 so the first BeginContext yields epoch 0 and the first
    /// observation in a context gets sequence 0.
    /// </summary>
    private long _epoch = -1;
    private long _sequence = -1;
    private SyntheticSourceStatus _status = new(
        SimulatorReadState.Disconnected(),
        PassageSimulatorPhase.Unknown,
        SyntheticCurrency.Uncertified);
    /// <summary>
    /// Cleared by loss declarations, injected drops and exhaustion; new activations inherit its
    /// negation as their LossLatched value.
    /// </summary>
    private bool _repaired = true;

    internal OrderedTelemetryBoundary() { }

    /// <summary>
    /// Restores counters for a replacement producer; a context exists only when epoch is 0 or more,
    /// so with epoch -1 publishing and rejecting fail until BeginContext runs.
    /// </summary>
    internal OrderedTelemetryBoundary(long ordinal, long epoch, long sequence)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(ordinal);
        ArgumentOutOfRangeException.ThrowIfLessThan(epoch, -1);
        ArgumentOutOfRangeException.ThrowIfLessThan(sequence, -1);
        _ordinal = ordinal;
        _epoch = epoch;
        _sequence = sequence;
        if (epoch >= 0) _context = new SyntheticContext(this, epoch);
    }

    /// <summary>
    /// Write-only one-shot injection flag; each hook that matches it resets it to None before
    /// failing.
    /// </summary>
    internal OrderedBoundaryTestFailure TestFailure
    {
        set { lock (Gate) _testFailure = value; }
    }

    internal SyntheticContext? CurrentContext
    {
        get
        {
            lock (Gate) return _context;
        }
    }

    internal bool AuditTransactions { set { lock (Gate) _auditTransactions = value; } }

    /// <summary>
    /// Returns null when auditing is off; otherwise attaches the audit to the delivery and makes it
    /// current until EndTransactionAuditUnderGate, so interleaved producer installs can be
    /// detected.
    /// </summary>
    internal SyntheticTransactionAudit? BeginTransactionAuditUnderGate(SyntheticDelivery delivery)
    {
        AssertGate();
        if (!_auditTransactions) return null;
        var audit = new SyntheticTransactionAudit();
        delivery.TransactionAudit = audit;
        _transactionAudit = audit;
        return audit;
    }

    /// <summary>
    /// Callable with or without the gate; a null audit makes this a no-op, and GateOwned records
    /// whether the caller held Gate.
    /// </summary>
    internal void RecordTransactionPhase(
        SyntheticTransactionAudit? audit,
        SyntheticTransactionPhase phase)
    {
        if (audit is null) return;
        audit.Record(new SyntheticTransactionStamp(
            phase,
            Monitor.IsEntered(Gate),
            Environment.CurrentManagedThreadId,
            _ordinal));
    }

    internal void EndTransactionAuditUnderGate()
    {
        AssertGate();
        _transactionAudit = null;
    }

    internal void InjectHeldRestorationFailureUnderGate()
    {
        AssertGate();
        if (_testFailure != OrderedBoundaryTestFailure.HeldRestoration) return;
        _testFailure = OrderedBoundaryTestFailure.None;
        throw new InvalidOperationException("Injected current eligibility restoration failure.");
    }

    /// <summary>
    /// Opens a fresh context at epoch plus one, for example epoch 3 becomes 4. It resets sequence
    /// to -1 and emits a lifecycle record with status ConnectedAwaitingSample and Uncertified
    /// currency.
    /// </summary>
    internal SyntheticContextStart BeginContext()
    {
        AssertOutsideGate();
        SyntheticDelivery delivery;
        SyntheticContext context;
        try
        {
        lock (Gate)
        {
            // Checks the epoch limit before adding one, so epoch never overflows; the ordinal
            // limit is checked inside too.
            EnsureAllocation(_epoch == long.MaxValue);
            context = new SyntheticContext(this, _epoch + 1);
            var status = new SyntheticSourceStatus(
                SimulatorReadState.ConnectedAwaitingSample(),
                PassageSimulatorPhase.Unknown,
                SyntheticCurrency.Uncertified);
            var record = new SyntheticRecord(
                _ordinal + 1,
                SyntheticRecordKind.Lifecycle,
                context,
                null,
                status,
                SyntheticTupleProof.Unverified,
                null);
            // The delivery binds to whatever subscription is active now; if none is active,
            // InstallUnderGate faults its completion.
            delivery = new SyntheticDelivery(this, _active, record);
            _context = context;
            _epoch = context.Epoch;
            _sequence = -1;
            InstallUnderGate(record, delivery);
        }
        }
        catch
        {
            // On any failure, including exhaustion, the active host is still drained so a failure
            // reserved under the gate gets processed.
            DrainAfterFailure();
            throw;
        }
        // Draining happens after the lock is released because producer operations must not drain
        // under the shared monitor.
        delivery.Subscription?.Host.DrainBoundary();
        return new SyntheticContextStart(context, delivery);
    }

    /// <summary>
    /// Requires the caller's context to be the current one. Assigns the next sequence in that
    /// context, so after BeginContext the first observation gets sequence 0 and the context's
    /// epoch.
    /// </summary>
    internal SyntheticDelivery PublishObservation(
        SyntheticContext context,
        SyntheticTelemetryCandidate candidate)
    {
        AssertOutsideGate();
        ArgumentNullException.ThrowIfNull(candidate);
        SyntheticDelivery delivery;
        try
        {
        lock (Gate)
        {
            RequireContext(context);
            EnsureAllocation(_sequence == long.MaxValue);
            var sequence = _sequence + 1;
            var observation = new PassageObservation(
                candidate.Telemetry,
                candidate.SimulatorPhase,
                false,
                sequence,
                context.Epoch,
                candidate.MonotonicReceiptTime,
                candidate.SimulatorTimeSeconds,
                candidate.Discontinuity);
            // Without telemetry the record carries the previous status, so certification's tuple
            // match is made against the older telemetry.
            var status = candidate.Telemetry is null
                ? _status
                : new SyntheticSourceStatus(candidate.Telemetry, candidate.SimulatorPhase, candidate.Currency);
            var record = new SyntheticRecord(
                _ordinal + 1,
                SyntheticRecordKind.Observation,
                context,
                observation,
                status,
                candidate.Proof,
                null);
            delivery = new SyntheticDelivery(this, _active, record);
            // The sequence is committed before install; a dropped or unsubscribed delivery still
            // consumes it.
            _sequence = sequence;
            // A disconnected reading drops the current context. Any later publish
            // or rejection using that context then fails RequireContext until BeginContext runs.
            if (status.Telemetry.Phase is SimulatorReadPhase.Disconnected)
                _context = null;
            InstallUnderGate(record, delivery);
        }
        }
        catch
        {
            DrainAfterFailure();
            throw;
        }
        delivery.Subscription?.Host.DrainBoundary();
        return delivery;
    }

    /// <summary>
    /// Emits a lifecycle record under whatever context is current, possibly null; it consumes an
    /// ordinal but no sequence number.
    /// </summary>
    internal SyntheticDelivery PublishLifecycle(SyntheticSourceStatus status)
    {
        AssertOutsideGate();
        ArgumentNullException.ThrowIfNull(status);
        ArgumentNullException.ThrowIfNull(status.Telemetry);
        SyntheticDelivery delivery;
        try
        {
        lock (Gate)
        {
            EnsureAllocation(false);
            var record = new SyntheticRecord(
                _ordinal + 1,
                SyntheticRecordKind.Lifecycle,
                _context,
                null,
                status,
                SyntheticTupleProof.Unverified,
                null);
            delivery = new SyntheticDelivery(this, _active, record);
            if (status.Telemetry.Phase is SimulatorReadPhase.Disconnected)
                _context = null;
            InstallUnderGate(record, delivery);
        }
        }
        catch
        {
            DrainAfterFailure();
            throw;
        }
        delivery.Subscription?.Host.DrainBoundary();
        return delivery;
    }

    /// <summary>
    /// Records a rejection in the current context and consumes a sequence number without an
    /// observation, so the next observation's sequence skips one.
    /// </summary>
    internal SyntheticDelivery RejectCandidate(SyntheticContext context, string reason)
    {
        AssertOutsideGate();
        ArgumentException.ThrowIfNullOrWhiteSpace(reason);
        SyntheticDelivery delivery;
        try
        {
        lock (Gate)
        {
            RequireContext(context);
            EnsureAllocation(_sequence == long.MaxValue);
            var record = new SyntheticRecord(
                _ordinal + 1,
                SyntheticRecordKind.RejectedCandidate,
                context,
                null,
                _status,
                SyntheticTupleProof.Unverified,
                BoundedReason(reason));
            delivery = new SyntheticDelivery(this, _active, record);
            _sequence++;
            InstallUnderGate(record, delivery);
        }
        }
        catch
        {
            DrainAfterFailure();
            throw;
        }
        delivery.Subscription?.Host.DrainBoundary();
        return delivery;
    }

    /// <summary>
    /// Emits a loss record carrying the host's pending boundary failure, if any, and clears the
    /// repaired flag so certification is denied until repair.
    /// </summary>
    internal SyntheticDelivery DeclareLoss(string reason)
    {
        AssertOutsideGate();
        ArgumentException.ThrowIfNullOrWhiteSpace(reason);
        SyntheticDelivery delivery;
        try
        {
        lock (Gate)
        {
            EnsureAllocation(false);
            var record = new SyntheticRecord(
                _ordinal + 1,
                SyntheticRecordKind.Loss,
                _context,
                null,
                _status,
                SyntheticTupleProof.Unverified,
                BoundedReason(reason));
            delivery = new SyntheticDelivery(this, _active, record, _active?.Host.PendingBoundaryFailureUnderGate());
            _repaired = false;
            InstallUnderGate(record, delivery);
        }
        }
        catch
        {
            DrainAfterFailure();
            throw;
        }
        delivery.Subscription?.Host.DrainBoundary();
        return delivery;
    }

    /// <summary>
    /// Clears only the boundary-level latch; an already active subscription keeps its own
    /// LossLatched, so certification still fails through it until a fresh activation.
    /// </summary>
    internal void RepairSyntheticDelivery()
    {
        AssertOutsideGate();
        lock (Gate)
        {
            if (_exhausted) throw new InvalidOperationException("Exhausted producer requires replacement.");
            _repaired = true;
        }
    }

    /// <summary>
    /// Does not resend anything; it returns the same completion task the original install resolved
    /// or faulted.
    /// </summary>
    internal Task<SyntheticDeliveryResult> Retry(SyntheticDelivery delivery)
    {
        ArgumentNullException.ThrowIfNull(delivery);
        if (!ReferenceEquals(delivery.Owner, this)) throw new ArgumentException("Foreign delivery.", nameof(delivery));
        return delivery.Completion;
    }

    /// <summary>
    /// Rejects a null context, a stale one replaced by BeginContext or cleared by disconnection,
    /// and one owned by another boundary.
    /// </summary>
    private void RequireContext(SyntheticContext context)
    {
        if (context is null || !ReferenceEquals(context, _context) || !ReferenceEquals(context.Owner, this))
            throw new InvalidOperationException("Observation context is not the established current context.");
    }

    /// <summary>
    /// Reads the host under the lock but drains outside it, mirroring the normal success path.
    /// </summary>
    private void DrainAfterFailure()
    {
        LiveNavigationHost? host;
        lock (Gate) host = _active?.Host;
        host?.DrainBoundary();
    }

    /// <summary>
    /// Returns early only when not exhausted, the ordinal is below long.MaxValue and the caller's
    /// counter is not at its limit. Otherwise it latches exhaustion, latches loss on the active
    /// subscription, reserves a ReplacementRequired diagnostic and throws.
    /// </summary>
    private void EnsureAllocation(bool counterExhausted)
    {
        AssertGate();
        if (!_exhausted && _ordinal != long.MaxValue && !counterExhausted) return;
        _exhausted = true;
        _repaired = false;
        var active = _active;
        if (active is not null)
        {
            active.LossLatched = true;
            active.Host.ReserveBoundaryFailureUnderGate(active, new LiveNavigationHostDiagnostic(
                LiveNavigationHostDiagnosticKind.ReplacementRequired,
                "Synthetic producer counter exhausted; authority replacement is required.",
                active.Token.Binding));
        }
        throw new InvalidOperationException("Synthetic producer counter exhausted.");
    }

    /// <summary>
    /// Ordinal, head and status are committed before delivery is attempted, so records with no
    /// subscription or dropped by injection still become the head.
    /// </summary>
    private void InstallUnderGate(SyntheticRecord record, SyntheticDelivery delivery)
    {
        AssertGate();
        // Any record installed while an audit is current marks that audit as interleaved.
        if (_transactionAudit is { } audit) audit.ProducerInterleaved = true;
        _ordinal = record.Ordinal;
        _head = record;
        _status = record.Status;
        var subscription = delivery.Subscription;
        if (subscription is null)
        {
            delivery.CompletionSource.SetException(
                new InvalidOperationException("Delivery predates an active subscription barrier."));
            return;
        }
        // The injected drop faults this delivery, latches loss on both boundary and subscription,
        // and reserves a DeliveryLoss diagnostic naming the record's ordinal.
        if (_testFailure == OrderedBoundaryTestFailure.DropNextDelivery)
        {
            _testFailure = OrderedBoundaryTestFailure.None;
            delivery.CompletionSource.SetException(new InvalidOperationException("Injected local delivery loss."));
            MarkLossUnderGate(subscription);
            subscription.Host.ReserveBoundaryFailureUnderGate(subscription, new(
                LiveNavigationHostDiagnosticKind.DeliveryLoss,
                $"Delivery {record.Ordinal} was lost before ingress.",
                subscription.Token.Binding));
            return;
        }
        subscription.Host.EnqueueBoundaryUnderGate(subscription, delivery);
    }

    /// <summary>
    /// Allows one pending registration at a time; it stays dormant until ActivatePreparedUnderGate
    /// or RetireUnderGate clears it.
    /// </summary>
    internal SyntheticSubscription PrepareDormantUnderGate(
        LiveNavigationHost host,
        HostDeliveryToken token)
    {
        AssertGate();
        if (_dormant is not null) throw new InvalidOperationException("Only one dormant registration is allowed.");
        if (_testFailure == OrderedBoundaryTestFailure.DormantPreparation)
        {
            _testFailure = OrderedBoundaryTestFailure.None;
            throw new InvalidOperationException("Injected dormant preparation failure.");
        }
        var subscription = new SyntheticSubscription(this, host, token);
        _dormant = subscription;
        return subscription;
    }

    /// <summary>
    /// Snapshots the last installed ordinal and status so a new subscriber knows where delivery
    /// resumes.
    /// </summary>
    internal OrderedSubscriptionBarrier CaptureBarrierUnderGate()
    {
        AssertGate();
        return new OrderedSubscriptionBarrier(_ordinal, _status);
    }

    /// <summary>
    /// Cutover requires the registration to be the unretired dormant one and the active slot to
    /// equal expectedPrevious (null for a first activation). With requireRepair, the producer must
    /// also be repaired.
    /// </summary>
    internal void ValidateActivationUnderGate(
        SyntheticSubscription registration,
        SyntheticSubscription? expectedPrevious = null,
        bool requireRepair = false)
    {
        AssertGate();
        if (!ReferenceEquals(_dormant, registration) || registration.Retired || !ReferenceEquals(_active, expectedPrevious))
            throw new InvalidOperationException("Registration cutover is not prepared.");
        if (_exhausted || (requireRepair && !_repaired))
            throw new InvalidOperationException("Producer must be viable and delivery repaired before reset.");
    }

    /// <summary>
    /// Does not recheck anything itself; callers validate first under the same gate hold. Any
    /// previous subscription is retired and the new one starts loss-latched if the boundary is
    /// unrepaired.
    /// </summary>
    internal void ActivatePreparedUnderGate(
        SyntheticSubscription registration,
        SyntheticSubscription? expectedPrevious = null)
    {
        AssertGate();
        if (expectedPrevious is not null)
        {
            expectedPrevious.Active = false;
            expectedPrevious.Retired = true;
        }
        registration.LossLatched = !_repaired;
        registration.Active = true;
        _active = registration;
        _dormant = null;
    }

    /// <summary>
    /// Removes the registration from whichever slot holds it; retired registrations fail validation
    /// and certification.
    /// </summary>
    internal void RetireUnderGate(SyntheticSubscription registration)
    {
        AssertGate();
        registration.Active = false;
        registration.Retired = true;
        if (ReferenceEquals(_active, registration)) _active = null;
        if (ReferenceEquals(_dormant, registration)) _dormant = null;
    }

    /// <summary>
    /// Latches loss both globally and on the registration, so clearing one latch alone does not
    /// restore certification.
    /// </summary>
    internal void MarkLossUnderGate(SyntheticSubscription registration)
    {
        AssertGate();
        _repaired = false;
        registration.LossLatched = true;
    }

    /// <summary>
    /// Issues a certificate only when CertificationDenialUnderGate finds no reason; on failure the
    /// out value stays default.
    /// </summary>
    internal bool TryCertifyUnderGate(
        SyntheticSubscription registration,
        SyntheticDelivery delivery,
        out SyntheticAdmissionCertificate certificate)
    {
        AssertGate();
        certificate = default;
        if (!CanCertifyUnderGate(registration, delivery)) return false;
        certificate = new SyntheticAdmissionCertificate(this, registration, delivery);
        return true;
    }

    internal bool CanCertifyUnderGate(
        SyntheticSubscription registration,
        SyntheticDelivery delivery)
        => CertificationDenialUnderGate(registration, delivery) is null;

    /// <summary>
    /// Returns the first failing reason in this order, or null when certifiable. For example, a
    /// lifecycle record on a healthy active subscription is denied at the kind check before head or
    /// context are examined.
    /// </summary>
    internal string? CertificationDenialUnderGate(
        SyntheticSubscription registration,
        SyntheticDelivery delivery)
    {
        AssertGate();
        var record = delivery.Record;
        if (_exhausted) return "Producer counter exhaustion.";
        if (!_repaired || registration.LossLatched) return "Delivery failure remains latched.";
        if (!registration.Active || registration.Retired ||
            !ReferenceEquals(_active, registration) ||
            !ReferenceEquals(delivery.Subscription, registration) ||
            !ReferenceEquals(delivery.Owner, this))
            return "Retired or foreign subscription/delivery.";
        if (record.Kind != SyntheticRecordKind.Observation) return "Lifecycle record has no observation certificate.";
        if (!ReferenceEquals(_head, record)) return "Historical record is not the current producer head.";
        if (_context is null || !ReferenceEquals(_context, record.Context)) return "Context is not currently established.";
        if (record.Proof != SyntheticTupleProof.CoherentReplayWithObservedDiscontinuity)
            return "Synthetic tuple provenance is unverified.";
        if (record.Status.Currency != SyntheticCurrency.CurrentInReplay)
            return "Synthetic currentness is uncertified.";
        // The observation's telemetry must be the very object held in the current status, which
        // holds for the head observation unless its candidate had null telemetry.
        if (!ReferenceEquals(record.Observation!.Telemetry, _status.Telemetry) ||
            record.Observation.SimulatorPhase != _status.SimulatorPhase)
            return "Observation does not match the current producer tuple.";
        // The host's own faults, pending failures and generation fence are checked last.
        if (!registration.Host.CanCertifyBoundaryUnderGate(registration))
            return "Host fault, pending failure or generation fence.";
        return null;
    }

    /// <summary>
    /// Only checks that the current thread holds Gate; callers of the UnderGate methods must take
    /// the lock first.
    /// </summary>
    internal void AssertGate()
    {
        if (!Monitor.IsEntered(Gate))
            throw new InvalidOperationException("Shared boundary/host monitor is required.");
    }

    /// <summary>
    /// Guards producer entry points so they cannot run from inside an admission transaction or a
    /// drain on the same thread.
    /// </summary>
    private void AssertOutsideGate()
    {
        if (Monitor.IsEntered(Gate))
            throw new InvalidOperationException("Producer operations cannot reenter an admission transaction or drain under the shared monitor.");
    }

    /// <summary>
    /// Truncates long reasons, for example a 300-character reason keeps its first 256 characters.
    /// </summary>
    private static string? BoundedReason(string reason)
        => reason.Length <= 256 ? reason : reason[..256];
}
