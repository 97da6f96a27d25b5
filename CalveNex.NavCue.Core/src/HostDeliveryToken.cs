/*
 * Wraps a single PassageBinding in an immutable internal token.
 */
namespace CalveNex.NavCue.Core;

internal sealed class HostDeliveryToken
{
    public HostDeliveryToken(PassageBinding binding)
    {
        Binding = binding;
    }

    internal PassageBinding Binding { get; }
}
