namespace Pelvanex;

/// <summary>Which microphone the room channel should open.</summary>
/// <remarks>
/// The default input is taken when it is a physical, non-Bluetooth input; otherwise the first such input,
/// and failing that the first input that is not virtual. A Bluetooth headset mic captures narrowband, so an
/// external mic is preferred over it.
/// </remarks>
public static class RoomMicPlan
{
    /// <param name="defaultId">The identifier of the current default input, or <c>null</c> when there is none.</param>
    public static string? Pick(string? defaultId, IReadOnlyList<Input> inputs)
    {
        // A default id matching no input, or a null default, leaves preferred null and falls
        // through to the ordered search.
        var preferred = inputs.FirstOrDefault(i => i.Id == defaultId);
        if (preferred is not null && !preferred.Virtual && !preferred.Bluetooth) return preferred.Id;

        // Bluetooth is tried last; an input list holding only virtual devices yields null.
        return inputs.FirstOrDefault(i => !i.Virtual && !i.Bluetooth)?.Id
            ?? inputs.FirstOrDefault(i => !i.Virtual)?.Id;
    }

    public sealed record Input(string Id, bool Bluetooth = false, bool Virtual = false);
}
