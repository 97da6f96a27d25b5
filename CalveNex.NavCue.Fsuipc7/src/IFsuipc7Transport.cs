/*
 * Transport contract: open, read offset-keyed byte arrays of given widths, then close without a
 * token.
 */
namespace CalveNex.NavCue.Fsuipc7;

internal interface IFsuipc7Transport
{
    Task OpenAsync(CancellationToken cancellationToken);
    Task<IReadOnlyDictionary<ushort, byte[]>> ReadAsync(
        IReadOnlyList<(ushort Offset, int Width)> offsets,
        CancellationToken cancellationToken);
    Task CloseAsync();
}
