/*
 * Immutable record that pairs a diagnostic kind and message with an optional passage binding.
 */
namespace CalveNex.NavCue.Core;

public sealed record LiveNavigationHostDiagnostic(
    LiveNavigationHostDiagnosticKind Kind,
    string Message,
    PassageBinding? Binding);
