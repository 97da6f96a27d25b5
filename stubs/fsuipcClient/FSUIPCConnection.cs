// Stand-in for the FSUIPC7 client assembly (fsuipcClient), which no package registry serves and
// which talks to FSUIPC7, a Windows host program that no machine here runs. It holds only the
// members the worker calls, so the worker compiles; it is never shipped or loaded at run time,
// where the worker loads the audited client files whose hashes it checks. Here no FSUIPC7 is
// found: Open fails as the client does when FSUIPC7 is not running, and nothing can be processed.
namespace FSUIPC;

public enum OffsetAction
{
    Read
}

public static class FSUIPCConnection
{
    public static void Open() =>
        throw new InvalidOperationException("FSUIPC7 is not running on this machine.");

    public static void Process(string group) =>
        throw new InvalidOperationException("The FSUIPC7 connection is not open.");

    public static void Close()
    {
    }

    public static void DeleteGroup(string group)
    {
    }
}

public sealed class Offset<T>
{
    public Offset(string group, int address, int length, bool writeOnly)
    {
        WriteOnly = writeOnly;
        Value = default!;
    }

    public bool WriteOnly { get; }

    public OffsetAction ActionAtNextProcess { get; set; }

    public T Value { get; }
}
