/*
 * Covers the worker transport, its framed pipe protocol and the raw-offset decoder. InMemoryWorker
 * stands in for the worker process with two in-memory pipes and runs the real Receive and Reply
 * calls on a background task, so the transport under test exchanges real frames. Its answer
 * function decides each reply, and a null answer leaves that operation unanswered to act as a hung
 * worker. Batch builds a valid raw-offset dictionary that the telemetry source tests also use, and
 * the small encoders write each value little-endian at the byte width its offset expects.
 */
using System.Buffers.Binary;
using System.IO.Pipelines;
using CalveNex.NavCue.Fsuipc7;

namespace CalveNex.NavCue.Tests;

public class Fsuipc7WorkerTests
{
    /// <summary>
    /// The deadlines are short enough that the unanswered-read test times out quickly.
    /// </summary>
    private static readonly WorkerDeadlines Short = new(
        TimeSpan.FromSeconds(2), TimeSpan.FromMilliseconds(300), TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(2));

    [Fact]
    public async Task Transport_opens_reads_the_batch_sliced_into_the_decoder_offsets_and_closes()
    {
        // Each payload byte equals its index, so every slice shows exactly where it came from in
        // the batch.
        var payload = Enumerable.Range(0, Fsuipc7WorkerProtocol.BatchWidth).Select(value => (byte)value).ToArray();
        var worker = new InMemoryWorker(operation =>
            (WorkerResult.Ok, operation == WorkerOperation.Read ? payload : []));
        var transport = new Fsuipc7WorkerTransport(worker, Short);

        await transport.OpenAsync(CancellationToken.None);
        var batch = await transport.ReadAsync(Fsuipc7Decoder.Offsets, CancellationToken.None);
        await transport.CloseAsync();

        // The batch is sliced in decoder offset order: 0x0560 takes bytes 0–7, 0x0568 takes bytes
        // 8–15, 0x02B4 takes bytes 28–31 and 0x0C1A takes the last two.
        Assert.Equal(payload[..8], batch[0x0560]);
        Assert.Equal(payload[8..16], batch[0x0568]);
        Assert.Equal(payload[28..32], batch[0x02B4]);
        Assert.Equal(payload[^2..], batch[0x0C1A]);
        // A normal close sends Close and disposes the worker without terminating it.
        Assert.Equal([WorkerOperation.Open, WorkerOperation.Read, WorkerOperation.Close], worker.Received);
        Assert.True(worker.Disposed);
        Assert.False(worker.Terminated);
    }

    [Fact]
    public async Task Failed_open_is_a_refused_connection_and_unavailable_is_a_missing_client()
    {
        // A Failed answer to Open surfaces as Fsuipc7OpenException, and an Unavailable answer
        // surfaces as NotSupportedException.
        var refused = new Fsuipc7WorkerTransport(new InMemoryWorker(_ => (WorkerResult.Failed, [])), Short);
        await Assert.ThrowsAsync<Fsuipc7OpenException>(() => refused.OpenAsync(CancellationToken.None));
        var missing = new InMemoryWorker(_ => (WorkerResult.Unavailable, []));
        var unavailable = new Fsuipc7WorkerTransport(missing, Short);
        await Assert.ThrowsAsync<NotSupportedException>(() => unavailable.OpenAsync(CancellationToken.None));
        // A Close answered Unavailable still ends in a confirmed exit and a released helper.
        await unavailable.CloseAsync();
        Assert.True(missing.Disposed);
        // A transport is single-use, even after a failed open.
        await Assert.ThrowsAsync<InvalidOperationException>(() => refused.OpenAsync(CancellationToken.None));
    }

    [Fact]
    public async Task A_worker_that_never_answers_a_read_is_timed_out_and_terminated()
    {
        // Only Open is answered. The null returned for Read means no reply is ever sent.
        var worker = new InMemoryWorker(operation => operation == WorkerOperation.Open ? (WorkerResult.Ok, []) : null);
        var transport = new Fsuipc7WorkerTransport(worker, Short);
        await transport.OpenAsync(CancellationToken.None);

        // The unanswered read ends in TimeoutException instead of waiting forever.
        await Assert.ThrowsAsync<TimeoutException>(() => transport.ReadAsync(Fsuipc7Decoder.Offsets, CancellationToken.None));
        await transport.CloseAsync();

        Assert.True(worker.Terminated);
        Assert.True(worker.Disposed);
        // After the timeout, close terminates and disposes the worker, and Close never appears
        // among the operations the worker received.
        Assert.DoesNotContain(WorkerOperation.Close, worker.Received);
    }

    [Fact]
    public async Task Protocol_refuses_a_reply_for_another_operation_or_of_the_wrong_length()
    {
        // Two bad replies to a Read exchange: one tagged with Close, and one Read reply that
        // carries 3 bytes instead of BatchWidth.
        foreach (var (operation, result, payload) in new[]
        {
            (WorkerOperation.Close, WorkerResult.Ok, Array.Empty<byte>()),
            (WorkerOperation.Read, WorkerResult.Ok, new byte[3])
        })
        {
            var reply = new MemoryStream();
            // Reply writes a full frame, and rewinding the stream lets ExchangeAsync read that
            // frame from the start.
            Fsuipc7WorkerProtocol.Reply(reply, operation, result, payload);
            reply.Position = 0;
            await Assert.ThrowsAsync<IOException>(() =>
                Fsuipc7WorkerProtocol.ExchangeAsync(new MemoryStream(), reply, WorkerOperation.Read));
        }
        // A reply cut short is an IOException too.
        await Assert.ThrowsAnyAsync<IOException>(() =>
            Fsuipc7WorkerProtocol.ExchangeAsync(new MemoryStream(), new MemoryStream([2, 0]), WorkerOperation.Read));
        // An empty input stream makes Receive return null, which is also what ends
        // InMemoryWorker's loop. A lone byte 9 is refused with IOException.
        Assert.Null(Fsuipc7WorkerProtocol.Receive(new MemoryStream()));
        Assert.Throws<IOException>(() => Fsuipc7WorkerProtocol.Receive(new MemoryStream([9])));
    }

    [Fact]
    public void Decoder_converts_raw_offsets_to_position_speed_and_track()
    {
        // The valid batch decodes to: 100 m = 328.08 ft, 100 × 65,536 raw speed = 100 m/s ≈ 194.38
        // kt, and a true heading of 180°.
        var (candidate, rejection) = Fsuipc7Decoder.Decode(Batch());

        Assert.Equal(Fsuipc7Rejection.None, rejection);
        var value = candidate!.Value;
        Assert.Equal(45, value.LatitudeDegrees, 6);
        Assert.Equal(90, value.LongitudeDegrees, 6);
        Assert.Equal(100 / 0.3048, value.AltitudeMslFeet, 6);
        Assert.Equal(180, value.HeadingTrueDegrees, 6);
        Assert.Equal(100 * 3600d / 1852d, value.GroundSpeedKnots, 6);
        // Magnetic track 350° plus a variation of 20° folds to 10° true.
        Assert.Equal(10, value.CandidateTrueTrackDegrees!.Value, 6);
    }

    [Fact]
    public void Decoder_rejects_batches_and_values_it_cannot_trust()
    {
        // Starts from a valid batch, changes one entry and asserts the single rejection that this
        // change causes.
        void Rejected(Fsuipc7Rejection expected, Action<Dictionary<ushort, byte[]>> change)
        {
            var batch = Batch();
            change(batch);
            Assert.Equal(expected, Fsuipc7Decoder.Decode(batch).Rejection);
        }

        Rejected(Fsuipc7Rejection.MissingOffset, batch => batch.Remove(0x0580));
        Rejected(Fsuipc7Rejection.InvalidOffsetWidth, batch => batch[0x0580] = new byte[2]);
        Rejected(Fsuipc7Rejection.UnexpectedOffset, batch => batch[0x1234] = new byte[1]);
        // A latitude of −91° is outside the range of −90° to 90°.
        Rejected(Fsuipc7Rejection.LatitudeOutOfRange, batch => batch[0x0560] = Int64(Raw(-91)));
        Rejected(Fsuipc7Rejection.NegativeGroundSpeed, batch => batch[0x02B4] = Int32(-1));
        Rejected(Fsuipc7Rejection.NonFiniteTrack, batch => batch[0x6040] = Double(double.NaN));
        Rejected(Fsuipc7Rejection.InvalidSlew, batch => batch[0x05DC] = UInt16(2));
        // The valid batch has 12 at 0x3124, and replacing it with 0 is rejected as a disconnected
        // marker.
        Rejected(Fsuipc7Rejection.DisconnectedMarker, batch => batch[0x3124] = [0]);
    }

    /// <summary>A valid batch: 45°N 90°E, 100 m, heading 180°, 100 m/s, track 350° magnetic, variation 20°.</summary>
    internal static Dictionary<ushort, byte[]> Batch() => new()
    {
        [0x0560] = Int64(Raw(45)),
        [0x0568] = Int64(1L << 62),
        [0x0570] = [0, 0, 0, 0, 100, 0, 0, 0],
        [0x0580] = Int32(int.MinValue),
        [0x02B4] = Int32(100 * 65_536),
        [0x6040] = Double(350 * Math.PI / 180),
        [0x6028] = Double(20 * Math.PI / 180),
        [0x3124] = [12],
        [0x0264] = UInt16(0),
        [0x05DC] = UInt16(0),
        [0x0C1A] = UInt16(256)
    };

    /// <summary>
    /// Scales degrees to the raw latitude form. For example, 45 gives 0.5 × 10,001,750 × 2^32.
    /// </summary>
    private static long Raw(double latitude) => (long)(latitude * 10_001_750d * 4_294_967_296d / 90d);
    /// <summary>
    /// Each encoder writes little-endian into a buffer exactly as wide as the offset it fills.
    /// </summary>
    private static byte[] Int64(long value) { var bytes = new byte[8]; BinaryPrimitives.WriteInt64LittleEndian(bytes, value); return bytes; }
    private static byte[] Int32(int value) { var bytes = new byte[4]; BinaryPrimitives.WriteInt32LittleEndian(bytes, value); return bytes; }
    private static byte[] UInt16(ushort value) { var bytes = new byte[2]; BinaryPrimitives.WriteUInt16LittleEndian(bytes, value); return bytes; }
    private static byte[] Double(double value) { var bytes = new byte[8]; BinaryPrimitives.WriteDoubleLittleEndian(bytes, value); return bytes; }

    /// <summary>
    /// A worker side over in-memory pipes that runs the real protocol: it answers each operation
    /// as <c>answer</c> says, or never when that gives null, and exits after Close.
    /// </summary>
    private sealed class InMemoryWorker(Func<WorkerOperation, (WorkerResult, byte[])?> answer) : IFsuipc7WorkerProcess
    {
        /// <summary>
        /// Bytes written by the transport go into _toWorker, and replies come back through
        /// _fromWorker.
        /// </summary>
        private readonly Pipe _toWorker = new();
        private readonly Pipe _fromWorker = new();
        /// <summary>
        /// Continuations run asynchronously, so a WaitForExitAsync waiter never runs inline inside
        /// Terminate or the worker loop.
        /// </summary>
        private readonly TaskCompletionSource _exit = new(TaskCreationOptions.RunContinuationsAsynchronously);

        /// <summary>
        /// These stay Stream.Null until StartAndAssign gives the transport its ends of the pipes.
        /// </summary>
        public Stream Input { get; private set; } = Stream.Null;
        public Stream Output { get; private set; } = Stream.Null;
        public List<WorkerOperation> Received { get; } = [];
        public bool Terminated { get; private set; }
        public bool Disposed { get; private set; }
        public bool HasExited => _exit.Task.IsCompleted;

        public void StartAndAssign()
        {
            Input = _toWorker.Writer.AsStream();
            Output = _fromWorker.Reader.AsStream();
            _ = Task.Run(() =>
            {
                var input = _toWorker.Reader.AsStream();
                var output = _fromWorker.Writer.AsStream();
                // The loop also ends when Receive returns null at the end of input.
                while (Fsuipc7WorkerProtocol.Receive(input) is { } operation)
                {
                    Received.Add(operation);
                    // A null answer returns without completing _exit, so HasExited stays false
                    // until Terminate is called.
                    if (answer(operation) is not var (result, payload)) return;
                    Fsuipc7WorkerProtocol.Reply(output, operation, result, payload);
                    // After replying to Close the loop stops, and the exit is marked complete.
                    if (operation == WorkerOperation.Close) break;
                }
                _exit.TrySetResult();
            });
        }

        /// <summary>
        /// Records the termination and completes the exit, which releases any waiter on
        /// WaitForExitAsync.
        /// </summary>
        public void Terminate()
        {
            Terminated = true;
            _exit.TrySetResult();
        }

        public Task WaitForExitAsync(CancellationToken cancellationToken) => _exit.Task.WaitAsync(cancellationToken);

        /// <summary>
        /// Dispose only records the call and leaves the pipes open.
        /// </summary>
        public void Dispose() => Disposed = true;
    }
}
