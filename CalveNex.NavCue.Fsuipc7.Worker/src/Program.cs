/*
 * Runs as a worker process that takes operations from redirected standard input, drives one
 * read-only FSUIPC7 client through them, and writes one reply per operation to standard output.
 * The only argument is the client directory, which goes to ReadOnlyClient.Create. Open is accepted
 * once, Read only while the client is open, and Close ends the process.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using CalveNex.NavCue.Fsuipc7;
using CalveNex.NavCue.Fsuipc7.Worker;

internal class Program
{
    private static int Main(string[] args)
    {
        // Zero or one argument is allowed, and the process must be Windows x64 with both standard
        // streams redirected; anything else exits with code 1 before any I/O.
        if (args.Length > 1 ||
            !OperatingSystem.IsWindows() ||
            RuntimeInformation.ProcessArchitecture != Architecture.X64 ||
            !Console.IsInputRedirected ||
            !Console.IsOutputRedirected)
        {
            return 1;
        }

        using var input = Console.OpenStandardInput();
        using var output = Console.OpenStandardOutput();
        IReadOnlyClient? client = null;
        // opened blocks a second Open even after the first fails, and open gates Read; any failure
        // clears open, so later Reads fall to default and fail.
        var opened = false;
        var open = false;
        try
        {
            while (Fsuipc7WorkerProtocol.Receive(input) is { } operation)
            {
                var result = WorkerResult.Ok;
                var payload = Array.Empty<byte>();
                try
                {
                    switch (operation)
                    {
                        case WorkerOperation.Open when !opened:
                            opened = true;
                            client = ReadOnlyClient.Create(args.SingleOrDefault());
                            client.Open();
                            open = true;
                            break;
                        case WorkerOperation.Read when open:
                            payload = client!.Read();
                            break;
                        case WorkerOperation.Close:
                            // client is cleared before Close so the finally block does not close
                            // it again, even if Close throws.
                            var current = client;
                            client = null;
                            current?.Close();
                            break;
                        default:
                            throw new InvalidOperationException("FSUIPC7 worker operation out of order.");
                    }
                }
                catch (NotSupportedException) when (operation == WorkerOperation.Open && client is null)
                {
                    // This only applies when Create threw, since client is still null then; a
                    // NotSupportedException from client.Open() is reported as Failed.
                    result = WorkerResult.Unavailable;
                }
                catch (Exception) { open = false; result = WorkerResult.Failed; }
                // Every operation gets a reply, and the payload stays empty unless a Read
                // succeeded.
                Fsuipc7WorkerProtocol.Reply(output, operation, result, payload);
                // Close always ends the loop, with exit code 0 only if closing succeeded.
                if (operation == WorkerOperation.Close) return result == WorkerResult.Ok ? 0 : 1;
            }
            // Receive returning null ends the loop with code 0, and the finally block still closes
            // any open client.
            return 0;
        }
        catch (IOException) { return 1; }
        finally { client?.Close(); }
    }
}
