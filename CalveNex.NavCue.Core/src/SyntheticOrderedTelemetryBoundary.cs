/*
 * Defines the objects that carry synthetic telemetry through an ordered boundary. A record ties an
 * ordinal and kind to a context, an observation, a source status and a proof. A delivery binds one
 * record to one subscription and exposes a task that completes with that delivery's result.
 * Contexts, subscriptions and deliveries all keep a reference to their owning
 * OrderedTelemetryBoundary. The admission certificate takes a stack-only snapshot of a boundary, a
 * subscription and a delivery together.
 */
using System.Collections.Concurrent;

namespace CalveNex.NavCue.Core;

internal sealed record SyntheticSourceStatus(
    SimulatorReadState Telemetry,
    PassageSimulatorPhase SimulatorPhase,
    SyntheticCurrency Currency);

internal readonly record struct SyntheticContextStart(
    SyntheticContext Context, SyntheticDelivery Delivery);

internal readonly record struct OrderedSubscriptionBarrier(
    long Ordinal, SyntheticSourceStatus Status);

internal sealed record SyntheticDeliveryResult(
    long Ordinal, SyntheticAdmissionDisposition Admission,
    LiveNavigationHostState State, LiveNavigationHostDiagnostic Diagnostic,
    string? AdmissionReason = null);

internal sealed class SyntheticContext
{
    internal SyntheticContext(OrderedTelemetryBoundary owner, long epoch)
        => (Owner, Epoch) = (owner, epoch);
    internal OrderedTelemetryBoundary Owner { get; }
    internal long Epoch { get; }
    /// <summary>
    /// Read through Owner on each access rather than stored, so a context always reports its
    /// owner's current receipt domain.
    /// </summary>
    internal object ReceiptDomain => Owner.ReceiptDomain;
}

internal sealed class SyntheticSubscription
{
    internal SyntheticSubscription(
        OrderedTelemetryBoundary owner, LiveNavigationHost host,
        HostDeliveryToken token)
        => (Owner, Host, Token) = (owner, host, token);
    internal OrderedTelemetryBoundary Owner { get; }
    internal LiveNavigationHost Host { get; }
    internal HostDeliveryToken Token { get; }
    /// <summary>
    /// These flags start false, and this class only stores them; any rules about when they change
    /// belong to the code that sets them.
    /// </summary>
    internal bool Active { get; set; }
    internal bool Retired { get; set; }
    internal bool LossLatched { get; set; }
}

internal sealed record SyntheticRecord(
    long Ordinal, SyntheticRecordKind Kind,
    SyntheticContext Context, PassageObservation Observation,
    SyntheticSourceStatus Status, SyntheticTupleProof Proof,
    string? Reason = null);

internal sealed class SyntheticDelivery
{
    internal SyntheticDelivery(
        OrderedTelemetryBoundary owner, SyntheticSubscription subscription,
        SyntheticRecord record,
        TaskCompletionSource<SyntheticDeliveryResult>? completion = null)
    {
        Owner = owner;
        Subscription = subscription;
        Record = record;
        // A supplied completion source is used as is; otherwise one is created with asynchronous
        // continuations, so completing a delivery does not run awaiting code inline on the
        // completing thread.
        CompletionSource = completion ?? new(TaskCreationOptions.RunContinuationsAsynchronously);
    }
    internal OrderedTelemetryBoundary Owner { get; }
    internal SyntheticSubscription Subscription { get; }
    internal SyntheticRecord Record { get; }
    /// <summary>
    /// Taken from the record, so a delivery's ordinal cannot differ from its record's.
    /// </summary>
    internal long Ordinal => Record.Ordinal;
    internal Task<SyntheticDeliveryResult> Completion => CompletionSource.Task;
    internal TaskCompletionSource<SyntheticDeliveryResult> CompletionSource { get; }
    internal SyntheticTransactionAudit? TransactionAudit { get; set; }
}

/// <summary>
/// As a ref struct it cannot be boxed, stored in a class field or held across an await, so it stays
/// within one synchronous call.
/// </summary>
internal readonly ref struct SyntheticAdmissionCertificate
{
    internal SyntheticAdmissionCertificate(
        OrderedTelemetryBoundary boundary, SyntheticSubscription subscription,
        SyntheticDelivery delivery)
        => (Boundary, Subscription, Token, Record, Context, Ordinal)
            = (boundary, subscription, subscription.Token, delivery.Record,
               delivery.Record.Context, delivery.Ordinal);
    internal OrderedTelemetryBoundary Boundary { get; }
    internal SyntheticSubscription Subscription { get; }
    internal HostDeliveryToken Token { get; }
    internal SyntheticRecord Record { get; }
    internal SyntheticContext Context { get; }
    internal long Ordinal { get; }
}
