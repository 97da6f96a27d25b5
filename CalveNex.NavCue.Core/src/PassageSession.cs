/*
 * Maintains the passage authority for one flight plan and route. It holds an immutable
 * PassageSessionState that each operation replaces as a whole under one lock. Observe feeds
 * observations to the waypoint detector and asks PassageCoordinator for a proposal. Commit turns
 * the outstanding matching request into a receipt, and receipts make later commits with the same
 * identity idempotent. Leg selection, eligibility changes, resets and reconciliation each rebuild
 * the state. The authority revision (and, for leg changes, the activation) moves forward with
 * every new authority, so stale requests stop matching.
 */
using System.Collections.ObjectModel;

namespace CalveNex.NavCue.Core;

/// <summary>Exclusive owner of one attributable route-passage authority thread.</summary>
public sealed class PassageSession : IDisposable
{
	/// <summary>
	/// Guards _state, _runs and _disposed. Each public member holds it for its whole body, so
	/// readers never see a half-built state.
	/// </summary>
	private readonly object _sync = new();
	private readonly WaypointPassageDetector _detector;
	private readonly NavigationEngine _engine = new();
	/// <summary>
	/// Every session-run identity bound since construction, including the constructor's. Reset
	/// refuses any identity in this set, even one that is no longer current.
	/// </summary>
	private readonly HashSet<string> _runs = new(StringComparer.Ordinal);
	private bool _disposed;
	private PassageSessionState _state;

	public PassageSession(FlightPlan plan, PassageBinding binding, int activeLegIndex,
		long activation = 0, long authorityRevision = 0, long selectionEpoch = 0)
	{
		NavigationEngine.ValidateLegSelection(plan, activeLegIndex);
		ArgumentNullException.ThrowIfNull(binding);
		ArgumentException.ThrowIfNullOrWhiteSpace(binding.SessionRunIdentity);
		ArgumentException.ThrowIfNullOrWhiteSpace(binding.RouteInstanceIdentity);
		ArgumentOutOfRangeException.ThrowIfNegative(activation);
		ArgumentOutOfRangeException.ThrowIfNegative(authorityRevision);
		ArgumentOutOfRangeException.ThrowIfNegative(selectionEpoch);
		_detector = new WaypointPassageDetector(plan, binding.RouteInstanceIdentity);
		_state = new PassageSessionState(
			plan,
			binding,
			activeLegIndex,
			activation,
			authorityRevision,
			terminal: false,
			observation: null,
			trustworthy: false,
			guidance: null,
			detectorState: _detector.CreateState(activeLegIndex, selectionEpoch),
			coordination: new PassageCoordinationState(PassageDisposition.Inhibited, null, null, null),
			receipts: null,
			eligibility: null);
		_runs.Add(binding.SessionRunIdentity);
	}

	/// <summary>
	/// Returns the current snapshot. Later operations replace the snapshot rather than change it,
	/// so the returned value stays as it was.
	/// </summary>
	public PassageSessionState State { get { lock (_sync) { ThrowIfDisposed(); return _state; } } }

	/// <summary>Consumes one already-owned coherent observation and recomputes proposal inputs.</summary>
	public PassageSessionState Observe(PassageObservation observation,
		bool metadataAndDeliveryTrustworthy, PassageBinding binding)
	{
		lock (_sync)
		{
			ThrowIfDisposed();
			// An observation for a different binding, for example a run replaced by Reset, leaves
			// the state and revision untouched.
			if (binding != _state.Binding) return _state;
			var evaluation = _detector.Evaluate(_state.DetectorState, observation);
			// If the detector hands back the same state object, nothing was learned. The state is
			// returned without bumping the revision.
			if (ReferenceEquals(evaluation.State, _state.DetectorState)) return _state;
			var outstanding = _state.Coordination.OutstandingRequest is not null;
			var reconciliation = _state.Coordination.Disposition == PassageDisposition.ReconciliationRequired;
			// An untrustworthy observation, or one arriving while a request awaits commit (outside
			// reconciliation), gets its proposal dropped. The detector is also re-seated on the
			// current leg, so the outstanding request is not superseded.
			if (!metadataAndDeliveryTrustworthy || (outstanding && !reconciliation))
				evaluation = new PassageEvaluation(
					_detector.SelectLeg(evaluation.State, _state.ActiveLegIndex), null);
			// checked makes an overflowing revision throw instead of wrapping back below earlier
			// values.
			var revision = checked(_state.AuthorityRevision + 1);
			// A null receipts argument keeps the existing receipts. The new eligibility is built
			// from the observation itself.
			var state = Copy(_state, _state.ActiveLegIndex, _state.Activation, revision, _state.IsTerminal,
				observation, metadataAndDeliveryTrustworthy, Guidance(observation.Telemetry, _state.ActiveLegIndex),
				evaluation.State, _state.Coordination,
				null,
				new PassageEligibility(observation.Telemetry, observation.SimulatorPhase,
					observation.NavigationPaused, metadataAndDeliveryTrustworthy));
			var coordination = PassageCoordinator.Assess(state, evaluation);
			_state = WithCoordination(state, coordination);
			return _state;
		}
	}

	/// <summary>Synchronously validates a request and publishes the next authority and activation.</summary>
	public PassageCommitResult Commit(PassageTransitionRequest request)
	{
		lock (_sync)
		{
			ThrowIfDisposed();
			ArgumentNullException.ThrowIfNull(request);
			if (request.Identity is null || request.Evidence is null || request.Transition is null ||
				request.Identity.Binding != _state.Binding ||
				request.Evidence.Binding != _state.Binding) return Rejected();
			// A repeated identity whose transition matches returns the stored receipt as
			// Committed, with a null third value instead of the receipt. A repeated identity with
			// a different transition is rejected.
			if (_state.Receipts.TryGetValue(request.Identity, out var exact))
				return exact.Request.Transition == request.Transition
					? new(PassageDisposition.Committed, exact, null) : Rejected();
			// Only one receipt can exist per source activation. A second identity claiming an
			// already-committed activation is rejected.
			if (_state.Receipts.Keys.Any(key => key.SourceActivation == request.Identity.SourceActivation))
				return Rejected();
			// The request must be the exact outstanding one, and it must be stamped with the
			// current revision and activation. Example: a request expecting revision 4 fails once
			// Observe has moved the revision to 5.
			if (!_state.Eligible || _state.Coordination.Disposition != PassageDisposition.TransitionRequested ||
				_state.Coordination.OutstandingRequest != request ||
				request.ExpectedAuthorityRevision != _state.AuthorityRevision ||
				request.Identity.SourceActivation != _state.Activation) return Rejected();
			// Complete keeps the detector state and activation and marks the session terminal. Any
			// other action re-seats the detector on the result leg and opens a new activation.
			// Example: revision 4 and activation 2 become 5/3 for an advance, and 5/2 for
			// Complete.
			var complete = request.Transition.Action == PassageAction.Complete;
			var result = request.Transition.ResultLegIndex;
			var next = complete ? _state.DetectorState : _detector.SelectLeg(_state.DetectorState, result);
			// Guidance is recomputed for the result leg from the telemetry of the last stored
			// observation.
			var guidance = Guidance(_state.Observation!.Telemetry, result);
			var revision = checked(_state.AuthorityRevision + 1);
			var activation = complete ? _state.Activation : checked(_state.Activation + 1);
			var receipt = new PassageCommitReceipt(request, revision, activation, result, complete);
			// The receipt map is copied before the new entry is added, so earlier published states
			// keep their own receipts.
			var receipts = new Dictionary<PassageCommitIdentity, PassageCommitReceipt>(_state.Receipts)
			{ [request.Identity] = receipt };
			var coordination = PassageCoordinator.Acknowledge(_state.Coordination, receipt);
			var committed = Copy(_state, result, activation, revision, complete, _state.Observation,
				_state.MetadataAndDeliveryTrustworthy, guidance, next,
				coordination, new ReadOnlyDictionary<PassageCommitIdentity, PassageCommitReceipt>(receipts));
			_state = committed;
			return new PassageCommitResult(PassageDisposition.Committed, receipt, receipt);
		}
	}

	/// <summary>Publishes freshness/gate/runway eligibility independently of the simulator.</summary>
	public PassageSessionState SetEligibility(SimulatorReadState telemetry,
		PassageSimulatorPhase simulatorPhase, bool navigationPaused,
		bool metadataAndDeliveryTrustworthy, PassageBinding binding)
	{
		lock (_sync)
		{
			ThrowIfDisposed();
			// The binding is checked before telemetry, so a call for another binding returns the
			// current state even with null telemetry.
			if (binding != _state.Binding) return _state;
			ArgumentNullException.ThrowIfNull(telemetry);
			// Re-seating the detector on the unchanged leg, together with InvalidateWork, discards
			// any in-progress proposal whenever eligibility is republished.
			var detector = _detector.SelectLeg(_state.DetectorState, _state.ActiveLegIndex);
			var coordination = InvalidateWork();
			_state = Copy(_state, _state.ActiveLegIndex, _state.Activation, checked(
				_state.AuthorityRevision + 1), _state.IsTerminal,
				_state.Observation, metadataAndDeliveryTrustworthy,
				Guidance(telemetry, _state.ActiveLegIndex), detector, coordination,
				null,
				new PassageEligibility(telemetry, simulatorPhase, navigationPaused,
					metadataAndDeliveryTrustworthy));
			return _state;
		}
	}

	public PassageSessionState SelectLeg(int activeLegIndex)
	{
		lock (_sync)
		{
			ThrowIfDisposed();
			NavigationEngine.ValidateLegSelection(_state.FlightPlan, activeLegIndex);
			var detector = _detector.SelectLeg(_state.DetectorState, activeLegIndex);
			var coordination = InvalidateWork();
			// checked applies to both increments in the argument list. Terminal is cleared, and a
			// null eligibility keeps the previous eligibility, whose telemetry also feeds the
			// guidance.
			_state = checked(
			Copy(_state, activeLegIndex, _state.Activation + 1, _state.AuthorityRevision + 1, false,
				_state.Observation, _state.MetadataAndDeliveryTrustworthy,
				Guidance(_state.Eligibility.Telemetry, activeLegIndex), detector, coordination, null, null));
			return _state;
		}
	}

	public PassageSessionState Reset(string sessionRunIdentity, int activeLegIndex)
	{
		lock (_sync)
		{
			ThrowIfDisposed();
			ArgumentException.ThrowIfNullOrWhiteSpace(sessionRunIdentity);
			// An identity used by any earlier run, including the current one, throws here.
			if (_runs.Contains(sessionRunIdentity))
				throw new ArgumentException("Session-run identities must not be reused.", nameof(sessionRunIdentity));
			NavigationEngine.ValidateLegSelection(_state.FlightPlan, activeLegIndex);
			var detector = _detector.SelectLeg(_state.DetectorState, activeLegIndex);
			var binding = new PassageBinding(sessionRunIdentity, _state.Binding.RouteInstanceIdentity);
			// Built directly rather than through Copy, so receipts, eligibility, observation and
			// guidance really become null. Activation and revision keep counting up from their old
			// values instead of restarting.
			var state = checked(new PassageSessionState(_state.FlightPlan, binding, activeLegIndex,
				_state.Activation + 1, _state.AuthorityRevision + 1, false, null, false, null, detector,
				new PassageCoordinationState(PassageDisposition.Inhibited, null, null, null), null, null));
			// Recorded only after the new state was built, so an overflow does not use up the
			// identity.
			_runs.Add(sessionRunIdentity);
			_state = state;
			return _state;
		}
	}

	public void RequireReconciliation(PassageTransitionRequest request)
	{
		lock (_sync)
		{
			ThrowIfDisposed();
			ArgumentNullException.ThrowIfNull(request);
			var existingRequest = _state.Coordination.OutstandingRequest;
			if (existingRequest is not null && existingRequest != request)
				throw new ArgumentException("A different request is already outstanding.", nameof(request));
			// Besides the outstanding request, a request that already has a receipt with the same
			// transition is accepted. That lets a committed request whose acknowledgement was lost
			// enter reconciliation.
			if (request.Identity is null || request.Evidence is null || request.Transition is null ||
				request.Identity.Binding != _state.Binding ||
				request.Evidence.Binding != _state.Binding ||
				(request != _state.Coordination.OutstandingRequest &&
				(!_state.Receipts.TryGetValue(request.Identity, out var exact) ||
				exact.Request.Transition != request.Transition)))
				throw new ArgumentException("Request is not bound to this authority.", nameof(request));
			// Keeps the assessed proposal and acknowledged receipt and doesn't change the
			// revision. Only the disposition and the tracked request change.
			_state = WithCoordination(_state, new PassageCoordinationState(
				PassageDisposition.ReconciliationRequired, _state.Coordination.AssessedProposal, request,
				_state.Coordination.AcknowledgedReceipt));
		}
	}

	public PassageCommitResult Acknowledge(PassageCommitReceipt receipt)
	{
		lock (_sync)
		{
			ThrowIfDisposed();
			ArgumentNullException.ThrowIfNull(receipt);
			var identity = receipt.Request?.Identity;
			// The receipt must match the stored one for its identity exactly; a receipt rebuilt
			// with different values is rejected.
			if (identity is null || identity.Binding != _state.Binding ||
				!_state.Receipts.TryGetValue(identity, out var exact) || exact != receipt)
				return Rejected();
			_state = WithCoordination(
				_state, PassageCoordinator.Acknowledge(_state.Coordination, exact));
			return new PassageCommitResult(PassageDisposition.Committed, exact, null);
		}
	}

	public PassageCommitResult Reconcile(bool authoritativeRecordIntactAndComplete)
	{
		lock (_sync)
		{
			ThrowIfDisposed();
			var request = _state.Coordination.OutstandingRequest;
			if (_state.Coordination.Disposition != PassageDisposition.ReconciliationRequired || request is null)
				return Rejected();
			// A receipt for the outstanding request means the commit did happen, so reconciliation
			// resolves as Committed.
			if (_state.Receipts.TryGetValue(request.Identity, out var receipt))
			{
				if (receipt.Request.Transition != request.Transition) return Rejected();
				_state = WithCoordination(
					_state, PassageCoordinator.Acknowledge(_state.Coordination, receipt));
				return new PassageCommitResult(PassageDisposition.Committed, receipt, null);
			}
			// Without a receipt, only an intact, complete record lets the session conclude the
			// commit never happened. Otherwise it stays in ReconciliationRequired and the state is
			// untouched.
			if (!authoritativeRecordIntactAndComplete)
				return new PassageCommitResult(PassageDisposition.ReconciliationRequired, null, null);
			// Not committed: the detector is re-seated and coordination becomes Inhibited under a
			// new revision. Receipts and eligibility carry over because Copy is given nulls.
			var detector = _detector.SelectLeg(_state.DetectorState, _state.ActiveLegIndex);
			_state = Copy(_state, _state.ActiveLegIndex, _state.Activation, checked(
				_state.AuthorityRevision + 1), _state.IsTerminal, _state.Observation,
				_state.MetadataAndDeliveryTrustworthy, _state.CurrentGuidance, detector,
				new(PassageDisposition.Inhibited, null, null, null), null, null);
			return new(PassageDisposition.Rejected, null, null);
		}
	}

	/// <summary>
	/// Only raises the flag. Every later member call, including State, throws
	/// ObjectDisposedException.
	/// </summary>
	public void Dispose() { lock (_sync) _disposed = true; }

	private void ThrowIfDisposed() => ObjectDisposedException.ThrowIf(_disposed, this);

	private static PassageCommitResult Rejected()
	{
		return new PassageCommitResult(PassageDisposition.Rejected, null, null);
	}

	/// <summary>
	/// A pending reconciliation survives leg and eligibility changes. Any other coordination is
	/// replaced by an Inhibited one.
	/// </summary>
	private PassageCoordinationState InvalidateWork()
	{
		return _state.Coordination.Disposition == PassageDisposition.ReconciliationRequired
			? _state.Coordination
			: new PassageCoordinationState(PassageDisposition.Inhibited, null, null, null);
	}

	/// <summary>
	/// Guidance is produced only from fresh telemetry, whose snapshot SimulatorReadState always
	/// sets. Stale or disconnected telemetry gives null.
	/// </summary>
	private NavigationEvaluation? Guidance(SimulatorReadState telemetry, int index)
	{
		return telemetry.Phase == SimulatorReadPhase.ConnectedFresh
			? _engine.Evaluate(_state.FlightPlan, telemetry.Snapshot!, index) : null;
	}

	/// <summary>
	/// Changes only the coordination. Revision, receipts and eligibility carry over unchanged.
	/// </summary>
	private static PassageSessionState WithCoordination(PassageSessionState state,
		PassageCoordinationState coordination)
	{
		return Copy(state, state.ActiveLegIndex, state.Activation, state.AuthorityRevision, state.IsTerminal,
			state.Observation, state.MetadataAndDeliveryTrustworthy, state.CurrentGuidance,
			state.DetectorState, coordination);
	}

	/// <summary>
	/// The flight plan and binding always come from the source state. Passing null for receipts or
	/// eligibility inherits the source's values instead of clearing them.
	/// </summary>
	private static PassageSessionState Copy(PassageSessionState state, int index, long activation,
		long revision, bool terminal, PassageObservation? observation, bool trustworthy,
		NavigationEvaluation? guidance, WaypointPassageState detectorState,
		PassageCoordinationState coordination,
		IReadOnlyDictionary<PassageCommitIdentity, PassageCommitReceipt>? receipts = null,
		PassageEligibility? eligibility = null)
	{
		return new(
			state.FlightPlan,
			state.Binding,
			index,
			activation,
			revision,
			terminal,
			observation,
			trustworthy,
			guidance,
			detectorState,
			coordination,
			receipts ?? state.Receipts,
			eligibility ?? state.Eligibility);
	}
}
