/*
 * Declares a telemetry source contract, which exposes the current read state plus an event raised
 * with each new state, along with enumerations for disconnect reasons, passage outcomes and
 * synthetic admission, record, currency, proof and transaction-phase values; none of these members
 * carry logic here.
 */
namespace CalveNex.NavCue.Core;

public interface ISimulatorTelemetrySource
{
    SimulatorReadState State { get; }
    event Action<SimulatorReadState> StateChanged;
}

public enum SimulatorDisconnectReason
{
    None,
    Stopped,
    SimulatorQuit,
    ConnectionLost,
    DependencyUnavailable
}
public enum PassageDisposition
{
    NoProposal,
    Inhibited,
    Rejected,
    TransitionRequested,
    Committed,
    ReconciliationRequired
}

internal enum SyntheticAdmissionDisposition
{
    Certified,
    Held,
    Obsolete,
    Faulted,
    Rejected
}

internal enum SyntheticRecordKind
{
    Observation,
    Lifecycle,
    RejectedCandidate,
    Loss
}

internal enum SyntheticCurrency
{
    Uncertified,
    CurrentInReplay
}

internal enum SyntheticTupleProof
{
    Unverified,
    CoherentReplayWithObservedDiscontinuity
}

internal enum SyntheticTransactionPhase
{
    Certification,
    BeforeObserve,
    AfterObserve,
    BeforeCommit,
    AfterCommit
}
