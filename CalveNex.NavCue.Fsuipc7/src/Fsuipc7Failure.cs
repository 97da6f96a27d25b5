/*
 * Outcome kinds as an enum; None is member zero, so it is the default value.
 */
namespace CalveNex.NavCue.Fsuipc7;

internal enum Fsuipc7Failure
{
    None,
    ConnectionUnavailable,
    DependencyUnavailable,
    WorkerFailure,
    CleanupUnconfirmed
}
