namespace Pelvanex;

/// <summary>Retry timings and the options of a call.</summary>
public sealed partial class Interpreter
{
    /// <summary>
    /// Delays between retries of a failing first mint: two retries, 1 s then 2 s.
    /// </summary>
    public static readonly TimeSpan[] StartRetryDelays =
        [TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(2)];

    /// <summary>
    ///     Backoff for reconnects after a connection drops: quick first, a few attempts in all.
    /// </summary>
    public static readonly TimeSpan[] ReconnectDelays =
        new[] { 0.5, 1, 2, 4, 8, 15 }.Select(TimeSpan.FromSeconds).ToArray();

    /// <summary>
    ///     Options for a call.
    ///     \note RemoteVoice is whether their voice is played translated; Speak is whether my leg runs.
    /// </summary>
    public sealed record Options(string MyLanguage, string TheirLanguage, bool RemoteVoice, bool Speak);
}
