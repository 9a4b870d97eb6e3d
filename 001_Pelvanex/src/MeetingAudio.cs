using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Pelvanex;

/// <summary>Which meeting apps are holding Windows audio sessions open on this machine.</summary>
public static class MeetingAudio
{
    public enum Advice
    {
        Fine,
        SpeakerNotCable,
        MicNotCable,
        SpeakerIsMyCable,
    }

    /// <summary>An audio session the machine has open: the program, the device it is on,
    /// and whether it is active.</summary>
    public sealed record Session(string Program, AudioDevice Device, bool Active);

    /// <summary>A meeting app with the distinct speakers and mics its active sessions are on.</summary>
    public sealed record App(string Name, IReadOnlyList<AudioDevice> Speakers, IReadOnlyList<AudioDevice> Mics);

    /// <summary>The app name for <paramref name="program"/>, judged by its file name in
    /// lower case: the name <see cref="MicUse"/> knows it by, else a known browser's name,
    /// else null.</summary>
    public static string AppName(string program)
    {
        // Backslashes become slashes so that a Windows path still splits to its file name on any
        // platform. Lower case matches the Browsers table.
        string p = Path.GetFileName(program.Replace('\\', '/')).ToLowerInvariant();
        // A MicUse name wins over a browser name. With no browser match, FirstOrDefault yields the
        // default tuple, whose Name is null.
        return MicUse.AppName(p)
               ?? Browsers.FirstOrDefault(b => b.Exe == p).Name;
    }

    /// <summary>The sessions' apps, by name, each with the distinct speakers and mics it is
    /// on. Inactive sessions, sessions of <paramref name="ownProgram"/> and sessions of
    /// programs that are no known app are left out.</summary>
    public static List<App> Apps(IEnumerable<Session> sessions, string ownProgram = null)
    {
        // Ordinal sorting returns the apps in a stable order by name.
        var renders = new SortedDictionary<string, (List<AudioDevice> Speakers, List<AudioDevice> Mics)>(StringComparer.Ordinal);
        foreach (Session s in sessions)
        {
            if (!s.Active) continue;
            // The whole program string is compared, ignoring case, and not just its file name.
            if (ownProgram != null && s.Program.Equals(ownProgram, StringComparison.OrdinalIgnoreCase)) continue;
            string name = AppName(s.Program);
            if (name == null) continue;
            if (!renders.TryGetValue(name, out var lists))
                renders[name] = lists = (new List<AudioDevice>(), new List<AudioDevice>());
            var into = s.Device.Render ? lists.Speakers : lists.Mics;
            // Devices are kept distinct by Id, and the first session's device object is the one
            // kept.
            if (!into.Any(d => d.Id == s.Device.Id)) into.Add(s.Device);
        }
        return renders
            .Select(p => new App(p.Key, p.Value.Speakers, p.Value.Mics))
            .ToList();
    }

    /// <summary>What is wrong with the app's devices for the plan, or just Fine.
    /// SpeakerIsMyCable: the app plays on the cable the plan uses for my own audio.
    /// SpeakerNotCable: the app plays only on devices other than the cable for their audio.
    /// MicNotCable: the app records only from devices other than the cable for my audio.</summary>
    public static List<Advice> Check(App app, AudioRoute.Plan plan)
    {
        var advice = new List<Advice>();
        if (plan.MeCable is { } me && app.Speakers.Any(d => d.CableKey == me.Key)) advice.Add(Advice.SpeakerIsMyCable);
        // An app with no speakers gets no advice here, since All would be true on an empty list.
        // The mic check below works the same way.
        if (plan.ThemCable is { } them && app.Speakers.Count > 0 && app.Speakers.All(d => d.CableKey != them.Key)) advice.Add(Advice.SpeakerNotCable);
        if (plan.MeCable is { } m && app.Mics.Count > 0 && app.Mics.All(d => d.CableKey != m.Key)) advice.Add(Advice.MicNotCable);
        // Several kinds of advice can come back together. Fine appears only on its own.
        return advice.Count > 0 ? advice : [Advice.Fine];
    }

    private static readonly (string Exe, string Name)[] Browsers =
    [
        ("chrome.exe", "Chrome"), ("msedge.exe", "Edge"), ("firefox.exe", "Firefox"),
        ("brave.exe", "Brave"), ("opera.exe", "Opera"), ("arc.exe", "Arc"),
    ];
}
