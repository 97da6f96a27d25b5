namespace CalveNex.NavCue.Core;

/// <summary>
/// Explicit live-read state. Core never substitutes dormant-tool or simulator-unavailable
/// values for these defaults; the adapter must supply complete, validated snapshots.
/// </summary>
public enum SimulatorReadPhase
{
	Disconnected,
	Connecting,
	ConnectedAwaitingSample,
	ConnectedFresh,
	ConnectedStale
}

/// <summary>
/// Total observable-state model. A complete <see cref="SimulatorSnapshot"/> exists only in
/// <see cref="SimulatorReadPhase.ConnectedFresh"/> or <see cref="SimulatorReadPhase.ConnectedStale"/>,
/// so uncertainty stores no sentinel aircraft measurements and disconnected has no mutable by-ref API.
/// </summary>
public sealed record SimulatorReadState
{
	/// <summary>The paired state is immutable after construction.</summary>
	public SimulatorReadPhase Phase { get; }

	public SimulatorSnapshot? Snapshot { get; }

	public SimulatorDisconnectReason DisconnectReason { get; }

	/// <summary>
	/// The constructor is private so that only the factories create states, and a snapshot exists
	/// only in the fresh and stale phases.
	/// </summary>
	private SimulatorReadState(
		SimulatorReadPhase phase,
		SimulatorSnapshot? snapshot,
		SimulatorDisconnectReason disconnectReason)
	{
		Phase = phase;
		Snapshot = snapshot;
		DisconnectReason = disconnectReason;
	}

	/// <summary>
	/// The reason defaults to None when no cause is given.
	/// </summary>
	public static SimulatorReadState Disconnected(
		SimulatorDisconnectReason reason = SimulatorDisconnectReason.None) =>
		new(SimulatorReadPhase.Disconnected, null, reason);

	public static SimulatorReadState Connecting() =>
		new(SimulatorReadPhase.Connecting, null, SimulatorDisconnectReason.None);

	public static SimulatorReadState ConnectedAwaitingSample() =>
		new(SimulatorReadPhase.ConnectedAwaitingSample, null, SimulatorDisconnectReason.None);

	public static SimulatorReadState ConnectedFresh(SimulatorSnapshot snapshot) =>
		new(SimulatorReadPhase.ConnectedFresh,
			snapshot ?? throw new ArgumentNullException(nameof(snapshot)),
			SimulatorDisconnectReason.None);

	public static SimulatorReadState ConnectedStale(SimulatorSnapshot snapshot) =>
		new(SimulatorReadPhase.ConnectedStale,
			snapshot ?? throw new ArgumentNullException(nameof(snapshot)),
			SimulatorDisconnectReason.None);
}

/// <summary>
/// One validated simulator-agnostic observation. Angles are normalized to [0, 360), poles
/// (latitude ±90) are retained, receipt time is explicit UTC to prevent wall-clock dependence,
/// and ground speed is trusted only from a successfully received adapter sample in a fresh state.
/// </summary>
public sealed record SimulatorSnapshot
{
	public DateTimeOffset ReceivedAtUtc { get; }

	/// <summary>WGS-84 geodetic latitude, degrees north, validated to [-90, 90].</summary>
	public double LatitudeDegrees { get; }

	/// <summary>WGS-84 geodetic longitude, degrees east, validated to [-180, 180].</summary>
	public double LongitudeDegrees { get; }

	/// <summary>Altitude above mean sea level, feet.</summary>
	public double AltitudeMslFeet { get; }

	public double HeadingTrueDegrees { get; }

	public double GroundTrackTrueDegrees { get; }

	public double GroundSpeedKnots { get; }

	public SimulatorSnapshot(
		DateTimeOffset receivedAtUtc,
		double latitudeDegrees,
		double longitudeDegrees,
		double altitudeMslFeet,
		double headingTrueDegrees,
		double groundTrackTrueDegrees,
		double groundSpeedKnots)
	{
		// Only a non-default value with zero offset is accepted, e.g. the same instant expressed
		// at +02:00 is rejected.
		if (receivedAtUtc == default || receivedAtUtc.Offset != TimeSpan.Zero)
		{
			throw new ArgumentOutOfRangeException(
				nameof(receivedAtUtc), receivedAtUtc, "The receipt timestamp must be a non-default UTC value.");
		}

		// These calls only validate; the results are discarded, and all inputs are checked before
		// any property is assigned.
		_ = ValidateRange(latitudeDegrees, -90, 90, nameof(latitudeDegrees));
		_ = ValidateRange(longitudeDegrees, -180, 180, nameof(longitudeDegrees));
		_ = ValidateFinite(altitudeMslFeet, nameof(altitudeMslFeet));
		_ = NormalizeAngle(headingTrueDegrees, nameof(headingTrueDegrees));
		_ = NormalizeAngle(groundTrackTrueDegrees, nameof(groundTrackTrueDegrees));
		// NaN and infinities fail IsFinite. Zero is allowed for a stationary aircraft.
		if (!double.IsFinite(groundSpeedKnots) || groundSpeedKnots < 0)
		{
			throw new ArgumentOutOfRangeException(
				nameof(groundSpeedKnots), groundSpeedKnots, "Ground speed must be finite and non-negative.");
		}

		ReceivedAtUtc = receivedAtUtc;
		LatitudeDegrees = latitudeDegrees;
		LongitudeDegrees = longitudeDegrees;
		AltitudeMslFeet = altitudeMslFeet;
		// Normalization is deterministic, so repeating it here gives the value already validated
		// above.
		HeadingTrueDegrees = NormalizeAngle(headingTrueDegrees, nameof(headingTrueDegrees));
		GroundTrackTrueDegrees = NormalizeAngle(groundTrackTrueDegrees, nameof(groundTrackTrueDegrees));
		GroundSpeedKnots = groundSpeedKnots;
	}

	private static double ValidateFinite(double value, string parameterName)
	{
		if (!double.IsFinite(value))
		{
			throw new ArgumentOutOfRangeException(parameterName, value, "The value must be finite.");
		}
		return value;
	}

	private static double ValidateRange(double value, double minimum, double maximum, string parameterName)
	{
		if (!double.IsFinite(value) || value < minimum || value > maximum)
		{
			throw new ArgumentOutOfRangeException(
				parameterName, value, $"The value must be finite and between {minimum} and {maximum}.");
		}
		return value;
	}

	private static double NormalizeAngle(double value, string parameterName)
	{
		_ = ValidateFinite(value, parameterName);
		// Preserve exactly one north representation; tiny negatives round into [0, 360), not 360.
		var normalized = value % 360.0;
		if (normalized < 0)
		{
			normalized += 360.0;
		}
		// A tiny negative such as -1e-14 plus 360 rounds to exactly 360.0 in double, which is
		// folded to 0.
		return normalized == 360.0 ? 0.0 : normalized;
	}
}
