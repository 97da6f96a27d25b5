/*
 * Turns one batch of raw simulator offset reads into a position and motion candidate plus a
 * rejection reason. Decode first checks that the batch holds exactly the offsets in Offsets, each
 * at its listed width. It then converts the fixed-point and double fields into degrees, feet and
 * knots and builds the candidate. Last, it runs ordered sanity checks. The status and advisory
 * records carry results outward, and an advisory sample always reports itself as not navigation
 * eligible.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using CalveNex.NavCue.Core;

namespace CalveNex.NavCue.Fsuipc7;

/// <summary>
/// CandidateTrueTrackDegrees is null when magnetic track plus variation is not a finite number.
/// </summary>
internal readonly record struct Fsuipc7Candidate(
    double LatitudeDegrees,
    double LongitudeDegrees,
    double AltitudeMslFeet,
    double HeadingTrueDegrees,
    double? CandidateTrueTrackDegrees,
    double GroundSpeedKnots,
    double MagneticTrackRadians,
    double MagneticVariationRadians,
    byte SimulatorVersion,
    ushort PauseFlags,
    ushort Slew,
    ushort SimulationRateRaw);

internal static class Fsuipc7Decoder
{
    /// <summary>
    /// Decode treats this table as the complete set of expected offsets, so a batch lacking any
    /// entry, or holding any extra key, is rejected.
    /// </summary>
    internal static IReadOnlyList<(ushort Offset, int Width)> Offsets { get; } = Array.AsReadOnly<(ushort Offset, int Width)>([
        (Latitude,8), (Longitude,8), (Altitude,8), (Heading,4), (GroundSpeed,4),
        (MagneticTrack,8), (MagneticVariation,8), (SimulatorVersion,1), (Pause,2),
        (Slew,2), (SimulationRate,2)
    ]);
    private const ushort Latitude=0x0560, Longitude=0x0568, Altitude=0x0570, Heading=0x0580;
    private const ushort GroundSpeed=0x02B4, MagneticTrack=0x6040, MagneticVariation=0x6028;
    private const ushort SimulatorVersion=0x3124, Pause=0x0264, Slew=0x05DC, SimulationRate=0x0C1A;
    private const double TwoTo32 = 4_294_967_296d;

    internal static (Fsuipc7Candidate? Candidate, Fsuipc7Rejection Rejection) Decode(IReadOnlyDictionary<ushort, byte[]> batch)
    {
        // A null byte array fails the width test, because null?.Length never equals a width.
        foreach (var (offset, width) in Offsets)
            if (!batch.TryGetValue(offset, out var bytes)) return (null, Fsuipc7Rejection.MissingOffset);
            else if (bytes?.Length != width) return (null, Fsuipc7Rejection.InvalidOffsetWidth);
        // Every expected key is present by this point, so a larger count can only mean extra keys.
        if (batch.Count != Offsets.Count) return (null, Fsuipc7Rejection.UnexpectedOffset);
        // A raw value of 10,001,750 × 2^32 maps to exactly 90 degrees.
        var latitude = BinaryPrimitives.ReadInt64LittleEndian(batch[Latitude]) * (90d / (10_001_750d * TwoTo32));
        // The full signed 64-bit range spans 360 degrees, so Int64.MinValue gives -180 and
        // Int64.MaxValue gives just under 180.
        var longitude = BinaryPrimitives.ReadInt64LittleEndian(batch[Longitude]) * (360d / 18_446_744_073_709_551_616d);
        var altitudeBytes = batch[Altitude];
        // The high four bytes are signed whole metres and the low four bytes are an unsigned
        // fraction. High 100 with low 2^31 gives 100.5 m, about 329.7 ft.
        var altitude = (BinaryPrimitives.ReadInt32LittleEndian(altitudeBytes.AsSpan(4)) + BinaryPrimitives.ReadUInt32LittleEndian(altitudeBytes) / TwoTo32) / 0.3048d;
        var heading = Normalize(BinaryPrimitives.ReadUInt32LittleEndian(batch[Heading]) * (360d / TwoTo32));
        var groundSpeedRaw = BinaryPrimitives.ReadInt32LittleEndian(batch[GroundSpeed]);
        // A raw value of 65,536 is 1 m/s, which converts to about 1.944 knots.
        var groundSpeed = groundSpeedRaw / 65_536d * 3600d / 1852d;
        var radians = BinaryPrimitives.ReadDoubleLittleEndian(batch[MagneticTrack]);
        var variation = BinaryPrimitives.ReadDoubleLittleEndian(batch[MagneticVariation]);
        var trueTrack = radians + variation;
        // The sum is wrapped by 2π, converted to degrees, then normalized into [0, 360).
        var candidate = new Fsuipc7Candidate(latitude, longitude, altitude, heading,
            double.IsFinite(trueTrack) ? Normalize(trueTrack % (Math.PI * 2) * 180 / Math.PI) : null,
            groundSpeed, radians, variation, batch[SimulatorVersion][0], BinaryPrimitives.ReadUInt16LittleEndian(batch[Pause]),
            BinaryPrimitives.ReadUInt16LittleEndian(batch[Slew]), BinaryPrimitives.ReadUInt16LittleEndian(batch[SimulationRate]));
        // The checks run in this order and the first failure wins, but the decoded candidate is
        // still returned alongside it.
        if (latitude is < -90 or > 90) return (candidate, Fsuipc7Rejection.LatitudeOutOfRange);
        if (longitude is < -180 or > 180) return (candidate, Fsuipc7Rejection.LongitudeOutOfRange);
        if (groundSpeedRaw < 0) return (candidate, Fsuipc7Rejection.NegativeGroundSpeed);
        if (candidate.CandidateTrueTrackDegrees is null) return (candidate, Fsuipc7Rejection.NonFiniteTrack);
        if (candidate.Slew > 1) return (candidate, Fsuipc7Rejection.InvalidSlew);
        if (candidate.SimulatorVersion == 0) return (candidate, Fsuipc7Rejection.DisconnectedMarker);
        return (candidate, Fsuipc7Rejection.None);
    }
    /// <summary>
    /// For example, -30 becomes 330. A tiny negative remainder can round up to 360 after the
    /// addition, so it is folded back to 0.
    /// </summary>
    private static double Normalize(double degrees) { var value = degrees % 360; if (value < 0) value += 360; return value == 360 ? 0 : value; }
}

internal sealed record Fsuipc7AdvisorySample(Guid AttemptId,long ReceiptSequence,long ReceiptTimestamp,Fsuipc7Candidate Reported)
{ internal bool NavigationEligible => false; }

internal sealed record Fsuipc7Status(SimulatorReadState State,Fsuipc7Failure Failure,Fsuipc7AdvisorySample? Advisory=null);
