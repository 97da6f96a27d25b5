/*
 * Loads the FSUIPC client and its protobuf-net dependencies into the default load context, but
 * only after each file in the given directory matches a pinned SHA-256 hash. It then returns a
 * binding that reads a fixed offset set as one byte batch. Only one Create per process can
 * succeed, because a later call finds the assemblies already loaded. Expected failures are raised
 * as NotSupportedException, which Program reports as Unavailable.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.Loader;
using System.Security.Cryptography;

namespace CalveNex.NavCue.Fsuipc7.Worker;

internal static class ReadOnlyClient
{
    internal static IReadOnlyClient Create(string? directory)
    {
        try
        {
            // A root of length 3 accepts a drive root such as "C:\" and rejects UNC roots, which
            // are longer.
            if (directory is null ||
                !Path.IsPathFullyQualified(directory) ||
                Path.GetPathRoot(directory)?.Length != 3)
            {
                throw new NotSupportedException("A local absolute FSUIPC7 client directory is required.");
            }

            // All three files are read and verified before anything is loaded, so a mismatch in
            // any one leaves nothing loaded.
            var assemblies = new[]
            {
                VerifiedBytes(directory, "protobuf-net.Core.dll", "223274EABADED7C56EB137CBE783FBC9BDA2FF98B9FD754E951F2B1231C4EB05"),
                VerifiedBytes(directory, "protobuf-net.dll", "CB19363F3525719E95408D1E1E1C78FAE65C82A34A9132751FE56C635389BD32"),
                VerifiedBytes(directory, "fsuipcClient.dll", "04EA69570C8C926B9C6A098C4A2B2907AAB04FACCC71B8491A78D3B8C2B07CD2")
            };
            if (AssemblyLoadContext.Default.Assemblies.Any(assembly =>
                    assembly.GetName().Name is "protobuf-net.Core"
                        or "protobuf-net"
                        or "fsuipcClient"))
            {
                throw new NotSupportedException("FSUIPC7 client assets were already loaded.");
            }
            foreach (var bytes in assemblies)
            {
                // Loading from the verified bytes means the loaded image is exactly what was
                // hashed, not a fresh read of the file.
                using var stream = new MemoryStream(bytes, false);
                AssemblyLoadContext.Default.LoadFromStream(stream);
            }
            return CreateBinding();
        }
        catch (Exception error) when (
            error is IOException or BadImageFormatException or UnauthorizedAccessException)
        {
            // I/O, image-format and access errors become NotSupportedException; other exceptions
            // pass through unchanged.
            throw new NotSupportedException(
                "The audited local FSUIPC7 client assets are unavailable.",
                error);
        }
    }

    private static byte[] VerifiedBytes(string directory, string name, string sha256)
    {
        var bytes = File.ReadAllBytes(Path.Combine(directory, name));
        if (!SHA256.HashData(bytes).AsSpan().SequenceEqual(Convert.FromHexString(sha256)))
            throw new NotSupportedException("Local FSUIPC7 dependency identity mismatch.");
        return bytes;
    }

    /// <summary>
    /// NoInlining keeps the reference to the FSUIPC types out of Create's compiled body, so those
    /// types are resolved only after the assemblies are loaded.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static IReadOnlyClient CreateBinding() => new ManagedBinding();

    // Loaded only after the exact local dependency set is verified and loaded.
    private sealed class ManagedBinding : IReadOnlyClient
    {
        /// <summary>
        /// A fresh per-instance group name means Process and DeleteGroup touch only this binding's
        /// offsets.
        /// </summary>
        private readonly string _group =
            $"NavCueReadOnly_{Guid.NewGuid():N}";
        private readonly System.Collections.Generic.List<FSUIPC.Offset<byte[]>> _offsets = new();

        public void Open()
        {
            FSUIPC.FSUIPCConnection.Open();
            foreach (var (address, width) in Fsuipc7Decoder.Offsets)
            {
                _offsets.Add(new FSUIPC.Offset<byte[]>(_group, address, width, false));
            }
        }

        public byte[] Read()
        {
            foreach (var offset in _offsets)
            {
                // Every offset is checked and set to Read before each Process call.
                if (offset.WriteOnly) throw new IOException("FSUIPC7 read-only invariant failed.");
                offset.ActionAtNextProcess = FSUIPC.OffsetAction.Read;
            }
            FSUIPC.FSUIPCConnection.Process(_group);
            var buffer = new byte[Fsuipc7WorkerProtocol.BatchWidth];
            var index = 0;
            // Values are packed in Offsets order; for example, widths 4 then 2 land at indexes 0–3
            // and 4–5.
            for (var i = 0; i < _offsets.Count; i++)
            {
                var value = _offsets[i].Value;
                // A short or long result raises IOException, which Program reports as Failed.
                if (value.Length != Fsuipc7Decoder.Offsets[i].Width)
                    throw new IOException("Incomplete FSUIPC7 offset result.");
                value.CopyTo(buffer, index);
                index += value.Length;
            }
            return buffer;
        }

        public void Close()
        {
            // The group is deleted even if closing the connection throws.
            try { FSUIPC.FSUIPCConnection.Close(); }
            finally { FSUIPC.FSUIPCConnection.DeleteGroup(_group); }
        }
    }
}

/// <summary>
/// Program calls Open once, Read repeatedly while open, and Close at the end.
/// </summary>
internal interface IReadOnlyClient
{
    void Open();
    byte[] Read();
    void Close();
}
