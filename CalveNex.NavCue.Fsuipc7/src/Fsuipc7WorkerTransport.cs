/*
 * Drives one worker process through a single attempt. OpenAsync starts the process on the thread
 * pool, then sends Open within what remains of the Open budget. ReadAsync sends Read and cuts the
 * fixed-width payload into one array per offset. CloseAsync tries a graceful Close with confirmed
 * exit, and otherwise terminates the process and confirms exit within the Reap budget. Each
 * exchange runs on the thread pool under its deadline, and any failed exchange sets _retired so
 * that later reads and the graceful path are refused.
 */
using System.Collections.Generic;
using System.Diagnostics;

namespace CalveNex.NavCue.Fsuipc7;

internal sealed class Fsuipc7WorkerTransport : IFsuipc7Transport
{
    private readonly IFsuipc7WorkerProcess _child;
    private readonly WorkerDeadlines _deadlines;
    /// <summary>
    /// Non-null once OpenAsync has run, which makes the instance single-use; CloseAsync waits on it
    /// before terminating.
    /// </summary>
    private Task? _startup;
    /// <summary>
    /// Kept so that a repeated CloseAsync waits on a Terminate still in flight instead of starting
    /// a second one.
    /// </summary>
    private Task? _termination;
    private bool _opened;
    private bool _retired;
    private bool _released;

    public Fsuipc7WorkerTransport(IFsuipc7WorkerProcess child, WorkerDeadlines deadlines)
    {
        _child = child;
        _deadlines = deadlines;
    }

    public async Task OpenAsync(CancellationToken cancellationToken)
    {
        if (_startup is not null || _released)
            throw new InvalidOperationException("Worker attempt already used.");
        cancellationToken.ThrowIfCancellationRequested();
        long started = Stopwatch.GetTimestamp();
        _startup = Task.Run(_child.StartAndAssign);
        TimeSpan startupBudget;
        // Startup and the Open exchange share one budget: with Open at 15 s and a 4 s startup,
        // about 11 s remain for the exchange, and Remaining throws TimeoutException if nothing is
        // left. A startup failure sets _retired, so CloseAsync skips the graceful Close.
        try { await _startup.WaitAsync(Remaining(_deadlines.Open, started), cancellationToken).ConfigureAwait(false); startupBudget = Remaining(_deadlines.Open, started); }
        catch { _retired = true; throw; }
        var open = await ExchangeAsync(WorkerOperation.Open, startupBudget, cancellationToken).ConfigureAwait(false);
        // An Open exchange that completes with Failed or Unavailable throws without setting
        // _retired, so CloseAsync still attempts the graceful Close.
        if (open.Result == WorkerResult.Failed) throw new Fsuipc7OpenException();
        EnsureSuccess(open.Result);
        _opened = true;
    }

    public async Task<IReadOnlyDictionary<ushort, byte[]>> ReadAsync(
        IReadOnlyList<(ushort Offset, int Width)> offsets,
        CancellationToken cancellationToken)
    {
        if (!_opened || _retired || _released) throw new InvalidOperationException("Worker attempt is unavailable.");
        // The payload is exactly BatchWidth bytes in the decoder's order, so only that exact list
        // can be sliced correctly.
        if (!offsets.SequenceEqual(Fsuipc7Decoder.Offsets)) throw new ArgumentException("Unexpected FSUIPC7 offsets.", nameof(offsets));
        var response = await ExchangeAsync(WorkerOperation.Read, _deadlines.Read, cancellationToken)
            .ConfigureAwait(false);
        EnsureSuccess(response.Result);
        var result = new Dictionary<ushort, byte[]>(offsets.Count);
        int position = 0;
        // Offsets are sliced in list order; with widths 4 and 8, the first takes bytes 0–3 and the
        // second takes bytes 4–11.
        foreach (var (offset, width) in offsets)
        {
            result.Add(offset, response.Payload.AsSpan(position, width).ToArray());
            position += width;
        }
        return result;
    }

    public async Task CloseAsync()
    {
        if (_released) return;
        if (_startup is null) { Release("not started"); return; }
        // A polite Close is tried only while the helper is still usable; I/O, timeout, state or
        // unavailable errors fall through to forced termination.
        if (!_retired && !_child.HasExited)
        {
            long started = Stopwatch.GetTimestamp();
            try
            {
                var response = await ExchangeAsync(
                    WorkerOperation.Close, _deadlines.Close, CancellationToken.None).ConfigureAwait(false);
                EnsureSuccess(response.Result);
                // Confirming exit uses only what the Close exchange left of the Close budget.
                await ConfirmExitAsync(Remaining(_deadlines.Close, started)).ConfigureAwait(false);
                Release("graceful close and confirmed exit");
                return;
            }
            catch (Exception exception) when (exception is IOException or TimeoutException or InvalidOperationException or NotSupportedException) { }
        }
        _retired = true;
        long retirement = Stopwatch.GetTimestamp();
        // Termination waits for StartAndAssign so it cannot race startup; a faulted startup is
        // ignored, but a Reap timeout propagates.
        try { await _startup.WaitAsync(_deadlines.Reap).ConfigureAwait(false); }
        catch when (_startup.IsFaulted) { }
        if (!_child.HasExited)
        {
            if (_termination is null || _termination.IsCompleted)
                _termination = Task.Run(_child.Terminate);
            await _termination.WaitAsync(Remaining(_deadlines.Reap, retirement)).ConfigureAwait(false);
        }
        // Terminate and exit confirmation share one Reap budget, measured from retirement.
        await ConfirmExitAsync(Remaining(_deadlines.Reap, retirement)).ConfigureAwait(false);
        Release("retired with confirmed exit");
    }

    private async Task<(WorkerResult Result, byte[] Payload)> ExchangeAsync(
        WorkerOperation operation, TimeSpan deadline, CancellationToken cancellationToken)
    {
        // The linked source lets the catch cancel an exchange that is queued but not yet started.
        using var pending = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        var pendingToken = pending.Token;
        Task<(WorkerResult, byte[])>? exchange = null;
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            exchange = Task.Run(
                () =>
                {
                    pendingToken.ThrowIfCancellationRequested();
                    return Fsuipc7WorkerProtocol.ExchangeAsync(
                        _child.Input, _child.Output, operation);
                },
                pendingToken);
            var response = await exchange.WaitAsync(deadline, cancellationToken).ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();
            return response;
        }
        catch
        {
            // Any failure, including a timeout or cancellation, may leave a reply half-read, so
            // the channel is retired.
            _retired = true;
            pending.Cancel();
            if (exchange is not null)
                _ = exchange.ContinueWith(static task => { _ = task.Exception; },
                    CancellationToken.None,
                    TaskContinuationOptions.NotOnRanToCompletion |
                        TaskContinuationOptions.NotOnCanceled |
                        TaskContinuationOptions.ExecuteSynchronously,
                    TaskScheduler.Default);
            throw;
        }
    }

    private async Task ConfirmExitAsync(TimeSpan budget)
    {
        using var cancellation = new CancellationTokenSource();
        try
        {
            // WaitAsync raises TimeoutException at the budget; the finally then cancels the
            // underlying wait.
            await _child.WaitForExitAsync(cancellation.Token).WaitAsync(budget).ConfigureAwait(false);
        }
        finally { cancellation.Cancel(); }
        if (!_child.HasExited) throw new IOException("FSUIPC7 worker exit is not confirmed.");
    }

    private void Release(string outcome)
    {
        _child.Dispose();
        _released = true;
        Trace.WriteLine("FSUIPC7 worker: " + outcome);
    }

    private static TimeSpan Remaining(TimeSpan budget, long started)
    {
        var remaining = budget - Stopwatch.GetElapsedTime(started);
        // A budget that is already spent throws here, before any non-positive timeout is passed
        // on.
        return remaining > TimeSpan.Zero ? remaining
            : throw new TimeoutException("FSUIPC7 worker deadline exceeded.");
    }

    private static void EnsureSuccess(WorkerResult result)
    {
        // Unavailable becomes NotSupportedException, which CloseAsync catches and treats as a
        // reason to fall through to termination.
        if (result == WorkerResult.Unavailable) throw new NotSupportedException(
            "Local FSUIPC7 worker client is unavailable.");
        if (result != WorkerResult.Ok)
            throw new IOException("FSUIPC7 worker operation failed.");
    }
}
