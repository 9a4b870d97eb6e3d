namespace Pelvanex;

using System;
using System.Collections.Generic;
using System.Linq;

/// Decides when a meeting has actually ended — a pure fold over the same 2-second microphone reads
/// the watchdog already makes, so it owns no device and no threads and needs no Windows: the caller
/// passes in "is anything talking?" and "who holds the mic?" every tick and gets back whether the
/// meeting is over. Kept out of the Controller's watchdog for that reason — split the bus so testable logic
/// and Win32 don't rot together.
///
/// Two independent ways to end, and they MUST stay independent: an app signal is meaningful even
/// when both people went quiet (listening to a long explanation is the normal case for this app),
/// and silence is the only ending a room capture has, since it has no call to leave.
public sealed class MeetingEndWatch
{
    /// What a long silence decides. Deliberately tri-state rather than a bool, so the setting can
    /// offer the middle option: prompt first, end on its own, or never end on silence.
    public enum Silence { Prompt, End, Off }

    /// <summary>
    /// Times are in seconds: with the defaults, 600 s of quiet starts a 60 s countdown, and a call
    /// app gone from the mic ends the meeting 30 s later.
    /// </summary>
    public sealed record Config(
        bool FollowApps = true,
        Silence Silence = Silence.Prompt,
        double SilenceAfter = 600,
        double Countdown = 60,
        double AppGrace = 30);

    /// Why the next end is the end. Named rather than a bare DateTimeOffset so that a timer set for
    /// one reason can never end a meeting that reason no longer describes — see Tick for what that
    /// costs without this.
    public sealed record Reason(string Kind, string Name = "")
    {
        /// <summary>
        /// Kinds are compared as the strings "silence" and "app" in Heard and Tick, so these
        /// literals must stay in step with those checks.
        /// </summary>
        public static readonly Reason SilenceEnd = new("silence");
        public static readonly Reason Nobody = new("nobody");
        public static Reason AppLeft(string name) => new("app", name);

        // A label that reads like a reason, not a record's ToString.
        public override string ToString() => Name.Length > 0 ? $"{Kind}({Name})" : Kind;
    }

    /// <summary>
    /// Deadline is absolute; Tick ends the meeting on the first tick at or after it, not exactly at
    /// it.
    /// </summary>
    public sealed record Pending(Reason Reason, DateTimeOffset Deadline);

    /// <summary>
    /// A public field so a settings change takes effect on the next Tick; Tick reads it once per
    /// call.
    /// </summary>
    public Config Settings;
    public MeetingEndWatch(Config config, DateTimeOffset start)
    {
        Settings = config;
        // Silence is measured from the start until someone speaks, so an empty meeting can still
        // time out.
        LastSpeech = start;
    }

    public Pending? Waiting { get; private set; }

    public DateTimeOffset LastSpeech { get; private set; }
    /// <summary>
    /// Speech cancels only a silence countdown; an app-leave timer keeps running, since people may
    /// talk after hanging up.
    /// </summary>
    public void Heard(DateTimeOffset now)
    {
        LastSpeech = now;
        if (Waiting?.Reason.Kind == "silence") Waiting = null;
    }

    /// Every call app that has held the mic during this meeting, keyed by program id with its display
    /// name. Reset while nobody has spoken, then only ever extended until KeepGoing clears it.
    public Dictionary<string, string> InCall { get; private set; } = new Dictionary<string, string>();

    /// <summary>
    /// Called when the person chooses to continue: drops any pending end, restarts the silence
    /// clock and forgets the participants, so the next call to leave counts afresh.
    /// </summary>
    public void KeepGoing(DateTimeOffset now)
    {
        Waiting = null;
        LastSpeech = now;
        InCall = new Dictionary<string, string>();
    }

    /// `calls` is every app with a live call capture, keyed by program id with its display name.
    /// `said` is whether anyone has spoken yet; until then only a long silence can end the meeting.
    public Reason? Tick(DateTimeOffset now, IReadOnlyDictionary<string, string> calls, bool said)
    {
        var s = Settings;
        var inApp = s.FollowApps && calls.Count > 0;
        var quiet = (now - LastSpeech).TotalSeconds;

        // The participants reset while nobody has spoken: a joining greeting ahead of the first
        // utterance is arrival, not part of the meeting, and must not be able to satisfy a leave.
        if (!said)
        {
            InCall = s.FollowApps ? new Dictionary<string, string>(calls) : new Dictionary<string, string>();
            Waiting = null;
            // Before anyone speaks, an active call holds the meeting open; otherwise 600 s of
            // quiet ends it as Nobody, unless silence is Off.
            return s.Silence == Silence.Off || inApp || quiet < s.SilenceAfter ? null : Reason.Nobody;
        }

        // Captured before InCall is extended, so only a leave timer that already existed can be
        // cancelled below.
        var clearedLeave = Waiting?.Reason.Kind == "app";
        if (s.FollowApps)
        {
            // `calls` is only what held the mic on that tick, so every app that held a call once
            // stays in InCall, and the leave timer starts only once none of them holds the mic any
            // more (held uses All on purpose); one coming back cancels it.
            foreach (var (k, v) in calls) InCall[k] = v;
            var held = InCall.Count > 0 && InCall.Keys.All(k => !calls.ContainsKey(k));
            if (clearedLeave && !held) Waiting = null;
            // An app leave replaces a silence countdown, but an existing leave timer is never
            // restarted, so repeated ticks do not push its deadline out.
            if (held && (Waiting is null || Waiting.Reason.Kind == "silence"))
            {
                // The ordinal-first app names the reason, so the label does not depend on
                // dictionary order.
                var (n, v) = InCall.OrderBy(p => p.Key, StringComparer.Ordinal).First();
                Waiting = new Pending(Reason.AppLeft(v), now.AddSeconds(s.AppGrace));
            }
        }
        else if (clearedLeave) Waiting = null; // the setting changed while the clock was running

        // Silence only arms when nothing is pending, so it cannot displace a leave timer; with End
        // it returns at once and skips the countdown.
        if (Waiting is null && s.Silence != Silence.Off && !inApp && quiet >= s.SilenceAfter)
        {
            if (s.Silence == Silence.End) return Reason.SilenceEnd;
            Waiting = new Pending(Reason.SilenceEnd, now.AddSeconds(s.Countdown));
        }
        // Drops a silence countdown armed earlier once silence is turned off or a call holds the
        // mic again.
        if ((s.Silence == Silence.Off | inApp) && Waiting?.Reason.Kind == "silence") Waiting = null;

        var pending = Waiting;
        // Waiting is cleared before returning, so each pending end fires once.
        if (pending is not null && now >= pending.Deadline)
        {
            Waiting = null;
            return pending.Reason;
        }
        return null;
    }

    /// A preference's raw string, mapping anything unrecognised to the default rather than to Off:
    /// a typo in a file a person edits by hand should neither turn the feature off nor silently end
    /// their meeting, and the prompt is the mode that never acts on its own.
    public static Silence ParseSilence(string? s) => s switch { "end" => Silence.End, "off" => Silence.Off, _ => Silence.Prompt };
}
