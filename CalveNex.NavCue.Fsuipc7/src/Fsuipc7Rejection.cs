/*
 * Rejection reasons as an enum; None is member zero and therefore default(Fsuipc7Rejection).
 */
namespace CalveNex.NavCue.Fsuipc7;

internal enum Fsuipc7Rejection
{
    None,
    MissingOffset,
    UnexpectedOffset,
    InvalidOffsetWidth,
    LatitudeOutOfRange,
    LongitudeOutOfRange,
    NegativeGroundSpeed,
    NonFiniteTrack,
    InvalidSlew,
    DisconnectedMarker
}
