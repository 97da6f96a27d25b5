using System.Buffers.Binary;

namespace CalveNex.NavCue.Fsuipc7;

/// <summary>
/// Streams carry the request and reply bytes of one exchange at a time.
/// </summary>
internal interface IFsuipc7WorkerProcess : IDisposable
{
    Stream Input { get; }
    Stream Output { get; }
    bool HasExited { get; }
    void StartAndAssign();
    void Terminate();
    Task WaitForExitAsync(CancellationToken cancellationToken);
}

/// <summary>
/// Single byte result codes shared with the helper; their values must match on both sides.
/// </summary>
internal enum WorkerResult : byte { Ok = 0, Unavailable = 1, Failed = 2 }

internal enum WorkerOperation : byte { Open = 1, Read = 2, Close = 3 }

/// <summary>
/// The byte protocol between the transport and the worker. A request is one operation byte. A
/// reply is the operation byte, the result byte, a little-endian four-byte payload length and the
/// payload; only a successful Read carries a payload, of exactly <see cref="BatchWidth"/> bytes.
/// </summary>
internal static class Fsuipc7WorkerProtocol
{
    private const int HeaderLength = 6;

    /// <summary>The decoder's offsets packed back to back.</summary>
    internal static int BatchWidth { get; } = Fsuipc7Decoder.Offsets.Sum(offset => offset.Width);

    internal static async Task<(WorkerResult, byte[])> ExchangeAsync(
        Stream input, Stream output, WorkerOperation operation)
    {
        await input.WriteAsync(new[] { (byte)operation }).ConfigureAwait(false);
        await input.FlushAsync().ConfigureAwait(false);
        var header = new byte[HeaderLength];
        // A reply cut short ends the stream early, which ReadExactly reports as an IOException.
        await output.ReadExactlyAsync(header).ConfigureAwait(false);
        var result = (WorkerResult)header[1];
        var length = BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(2));
        if (header[0] != (byte)operation || !Enum.IsDefined(result) ||
            length != (operation == WorkerOperation.Read && result == WorkerResult.Ok ? BatchWidth : 0))
        {
            throw new IOException("Malformed FSUIPC7 worker reply.");
        }
        var payload = new byte[length];
        await output.ReadExactlyAsync(payload).ConfigureAwait(false);
        return (result, payload);
    }

    /// <summary>Returns the next requested operation, or null at the end of input.</summary>
    internal static WorkerOperation? Receive(Stream input)
    {
        var value = input.ReadByte();
        if (value < 0) return null;
        var operation = (WorkerOperation)value;
        return Enum.IsDefined(operation) ? operation : throw new IOException("Unknown FSUIPC7 worker operation.");
    }

    internal static void Reply(Stream output, WorkerOperation operation, WorkerResult result, byte[] payload)
    {
        var reply = new byte[HeaderLength + payload.Length];
        reply[0] = (byte)operation;
        reply[1] = (byte)result;
        BinaryPrimitives.WriteInt32LittleEndian(reply.AsSpan(2), payload.Length);
        payload.CopyTo(reply, HeaderLength);
        output.Write(reply);
        output.Flush();
    }
}

/// <summary>
/// Time budgets of one worker attempt. Open covers starting the worker process and the open
/// exchange; Reap covers forced termination and the confirmation of exit.
/// </summary>
internal sealed record WorkerDeadlines(TimeSpan Open, TimeSpan Read, TimeSpan Close, TimeSpan Reap)
{
    internal static WorkerDeadlines Default { get; } = new(
        TimeSpan.FromSeconds(15), TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(3), TimeSpan.FromSeconds(5));
}

/// <summary>The worker answered Open with Failed: FSUIPC7 refused or could not take the connection.</summary>
internal sealed class Fsuipc7OpenException : Exception
{
    public Fsuipc7OpenException() : base("FSUIPC7 refused the connection.")
    {
    }
}
