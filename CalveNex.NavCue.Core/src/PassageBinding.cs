/*
 * Pairs an optional session run identity with an optional route instance identity.
 */
namespace CalveNex.NavCue.Core;

public sealed record PassageBinding(
    string? SessionRunIdentity,
    string? RouteInstanceIdentity);
