using System;
using System.Collections.Generic;
using System.Linq;

namespace Pelvanex;

/// <summary>Windows' acoustic echo cancelling effect on an audio device: whether it is on,
/// and whether it can be turned on.</summary>
public static class EchoCancel
{
    public static readonly Guid Effect = new("6f64adbe-8211-11e2-8c70-2c27d7f001fa");

    /// <summary>
    /// A null list counts as no effect, so the answer is false rather than an exception.
    /// </summary>
    public static bool InEffect(IReadOnlyList<AudioEffect> effects) => effects != null && effects.Any(e => e.Id == Effect && e.On);

    /// <summary>
    /// True only while the effect is present, off and settable; an effect already on gives false
    /// here.
    /// </summary>
    public static bool CanTurnOn(IReadOnlyList<AudioEffect> effects)
        => effects != null && effects.Any(e => e.Id == Effect && !e.On && e.CanSetState);

    public readonly record struct AudioEffect(Guid Id, bool CanSetState, bool On);
}
