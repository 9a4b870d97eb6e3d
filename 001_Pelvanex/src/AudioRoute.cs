using System.Text.RegularExpressions;

namespace Pelvanex;

/// <summary>One Windows audio endpoint, as the OS names it.</summary>
/// <param name="Id">The WASAPI endpoint ID, which is what every later call keys on.</param>
/// <param name="Name">The friendly name. Often the same for a whole family of cables.</param>
/// <param name="Description">The form factor, which is the half that tells the insertions apart.</param>
/// <param name="Render">True for output devices, false for the microphone side.</param>
public sealed partial record AudioDevice(string Id, string Name, string Description, bool Render, bool IsDefault = false)
{
    /// <summary>What the user sees wherever they can pick one.</summary>
    public string Label => Description.Length > 0 && !Name.Contains(Description, StringComparison.OrdinalIgnoreCase)
        ? $"{Description} {Name}" : Name;

    /// <summary>Which family of virtual device this is, if any.</summary>
    public VirtualCables.Driver? Virtual => VirtualCables.Detect(Label);

    /// <summary>Whether this is a virtual device rather than hardware.</summary>
    public bool IsVirtual => Virtual is not null;

    /// <summary>Which individual insertion, so the playback and capture halves of one cable pair up.</summary>
    public string? CableKey => IsVirtual ? VirtualCables.Key(Label) : null;
}

/// <summary>Finding Pelvanex's virtual audio insertions among the device list.</summary>
public static class VirtualCables
{
    /// <summary>The families of virtual device.</summary>
    public enum Driver { VbCable, Vac, VoiceMeeter, Generic }

    /// <summary>Deliberately loose: a user can run any virtual device as their cable, and naming only VB-CABLE and VoiceMeeter would leave them out.</summary>
    private static readonly string[] Hints = ["blackhole", "loopback", "soundflower", "vb-audio", "vb-cable", "vb cable",
        "cable output", "cable input", "virtual audio cable", "voicemeeter", "virtual"];

    /// <summary>Which family a device belongs to, or null for hardware. More specific names win.</summary>
    public static Driver? Detect(string label)
    {
        // Lower-casing first lets every pattern below be written in lower case only.
        var s = label.ToLowerInvariant().Trim();
        if (s.Length == 0) return null;

        // VoiceMeeter is tested first, so a label naming both it and a cable counts as
        // VoiceMeeter.
        if (s.Contains("voicemeeter")) return Driver.VoiceMeeter;
        // VB-CABLE names its pairs CABLE A-D, or calls them plain CABLE on the original product.
        if (Regex.IsMatch(s, @"\bvb[-\s]?audio\b") || Regex.IsMatch(s, @"\bvb[-\s]?cable\b")
            || Regex.IsMatch(s, @"\bcable[-\s]?[a-d]?\s+(input|output)\b"))
            return Driver.VbCable;
        // VAC says "Virtual Audio Cable" and numbers its channels "LINE 2".
        if (Regex.IsMatch(s, @"\bvirtual audio cable\b") || Regex.IsMatch(s, @"\bvac\b") || Regex.IsMatch(s, @"\bline\s+\d+\b"))
            return Driver.Vac;
        // Generic is the fallback when no family pattern matched; a label with no hint at all is
        // treated as hardware.
        return Hints.Any(s.Contains) ? Driver.Generic : null;
    }

    /// <summary>A stable identity for one insertion. The friendly name is one the driver may reuse for
    /// both endpoints of a pair, so the family and the channel are read out of the label.</summary>
    public static string Key(string label)
    {
        var s = label.ToLowerInvariant();
        // Detect reads the label again, so Key agrees with Virtual for the same label.
        switch (Detect(label))
        {
            case Driver.VbCable:
                // "CABLE-B Output" gives "vb-cable-b"; a label with no letter gives plain
                // "vb-cable", so every unlettered cable shares one key.
                var vb = Regex.Match(s, @"\bcable[-\s]?([a-d])\b");
                return vb.Success ? $"vb-cable-{vb.Groups[1].Value}" : "vb-cable";
            case Driver.Vac:
                // "Line 2" gives "vac-line-2", letting the playback and capture ends of one
                // channel match.
                var vac = Regex.Match(s, @"\bline\s+(\d+)\b");
                return vac.Success ? $"vac-line-{vac.Groups[1].Value}" : "vac";
            case Driver.VoiceMeeter:
                if (s.Contains("aux")) return "voicemeeter-aux";
                // vaio3 is checked before vaio because "vaio" is a substring of "vaio3".
                if (s.Contains("vaio3")) return "voicemeeter-vaio3";
                if (s.Contains("vaio")) return "voicemeeter-vaio";
                return "voicemeeter";
        }
        // Generic devices drop their direction words and all punctuation, so "Loopback Output" and
        // "Loopback Input" both become "loopback".
        return Regex.Replace(Regex.Replace(s, @"\b(input|output|speaker|speakers|microphone|mic|recording|playback)\b", ""), @"[^a-z0-9]", "");
    }

    /// <summary>One usable cable: the playback and the capture endpoint of the same insertion.</summary>
    /// <param name="Key">Distinguishes insertions of the same family.</param>
    public sealed record Cable(string Key, AudioDevice Input, AudioDevice Output)
    {
        public string InputName => Input.Description.Length > 0 ? Input.Description : Input.Name;
        public string OutputName => Output.Description.Length > 0 ? Output.Description : Output.Name;
    }

    /// <summary>The installed insertions, best first.</summary>
    public static List<Cable> Find(IEnumerable<AudioDevice> devices)
    {
        var all = devices.ToList();
        var cables = new List<Cable>();
        // Only render endpoints start a pair, and Generic devices never form a cable, however
        // their keys match.
        foreach (var input in all.Where(d => d.Render && d.IsVirtual && d.Virtual != Driver.Generic))
        {
            // A second render endpoint with the same key is skipped, so each key appears once and
            // the first one listed wins.
            if (cables.Any(c => c.Key == input.CableKey)) continue;
            // A render endpoint with no capture end under the same key yields no cable.
            if (all.FirstOrDefault(d => !d.Render && d.CableKey == input.CableKey) is { } output)
                cables.Add(new(input.CableKey!, input, output));
        }
        // VoiceMeeter instances last, the rest in key order.
        return cables.OrderBy(c => c.Input.Virtual == Driver.VoiceMeeter).ThenBy(c => c.Key, StringComparer.Ordinal).ToList();
    }
}

/// <summary>Deciding how Pelvanex and WhatsApp share the machine's audio endpoints.</summary>
public static class AudioRoute
{
    /// <summary>The problems a plan reports to the user.</summary>
    public enum Note { NoCableForVoice, SecondCableForVoice, NoSpeakers, NoCableForSpeaking, NoMicrophone }

    /// <summary>Who Pelvanex listens to.</summary>
    public enum Them { Loopback, Cable }

    /// <summary>
    /// One sentence measured against what is plugged in and what the user has chosen. Everything
    /// else in which driver runs, whether the mic is gated and how the meters read follows it.
    /// </summary>
    /// <remarks>
    /// <c>ThemVoice</c> is true only when a virtual path sits between WhatsApp and Pelvanex.
    /// </remarks>
    public sealed record Plan(Them ThemSource, VirtualCables.Cable? ThemCable, bool ThemVoice,
        AudioDevice? Speakers, VirtualCables.Cable? MeCable, AudioDevice? Microphone,
        IReadOnlyList<Note> Notes)
    {
        /// <summary>Whether you are heard: there is a cable to speak into and a microphone to speak with.</summary>
        public bool Speaks => MeCable is not null && Microphone is not null;
    }

    /// <param name="wantVoice">Pelvanex sounds like you.</param>
    /// <param name="wantSpeak">You are heard rather than just listening.</param>
    /// <param name="micChoice">The chosen microphone, by its endpoint ID, or null.</param>
    /// <param name="speakerChoice">The chosen speakers, by their endpoint ID, or null.</param>
    public static Plan Decide(IReadOnlyList<AudioDevice> devices, bool wantVoice, bool wantSpeak,
        string? micChoice = null, string? speakerChoice = null)
    {
        var notes = new List<Note>();
        // Cables are best first, so cables[0] is always the preferred insertion.
        var cables = VirtualCables.Find(devices);
        // Virtual endpoints are never picked as speakers or microphone.
        var speakers = Real(devices.Where(d => d.Render), speakerChoice);
        // Each side falls back separately, so a missing microphone does not affect the choice of
        // speakers.
        var mic = Real(devices.Where(d => !d.Render), micChoice);

        // Speaking needs a cable to put the voice into and a microphone to take it from. No speakers
        // yet is not a reason to stop sending.
        VirtualCables.Cable? meCable = null;
        if (wantSpeak)
        {
            // Both notes can be raised together, but a cable is only taken when a microphone
            // exists too.
            if (mic is null) notes.Add(Note.NoMicrophone);
            if (cables.Count == 0) notes.Add(Note.NoCableForSpeaking);
            else if (mic is not null) meCable = cables[0];
        }

        VirtualCables.Cable? themCable = null;
        if (wantVoice)
        {
            // The speaking cable is excluded, so one insertion never carries both directions; with
            // a single cable, speaking takes it and the voice reports SecondCableForVoice.
            var cablesLeft = cables.Where(c => c.Key != meCable?.Key).ToList();
            // Without speakers no cable is claimed for the voice, and the plan falls back to
            // loopback.
            if (speakers is null) notes.Add(Note.NoSpeakers);
            else if (cablesLeft.Count > 0) themCable = cablesLeft[0];
            else notes.Add(cables.Count > 0 ? Note.SecondCableForVoice : Note.NoCableForVoice);
        }

        // The microphone is reported only when a speaking cable was chosen, so Speaks depends on
        // MeCable alone.
        return new(themCable is null ? Them.Loopback : Them.Cable, themCable, themCable is not null,
            speakers, meCable, meCable is null ? null : mic, notes);
    }

    /// <summary>The device the user has chosen among one side's real endpoints.</summary>
    /// <param name="choice">A device ID, which wins when it is still plugged in; otherwise the default, otherwise the first.</param>
    private static AudioDevice? Real(IEnumerable<AudioDevice> devices, string? choice)
    {
        // The default is used only when the chosen ID is absent; a null choice matches no device.
        var real = devices.Where(d => !d.IsVirtual).ToList();
        // Returns null when this side has no real endpoint.
        return real.FirstOrDefault(d => d.Id == choice) ?? real.FirstOrDefault(d => d.IsDefault) ?? real.FirstOrDefault();
    }

    /// <summary>Whether two plans set up the same endpoints, so a re-plan that changes nothing can be told apart from one that must restart the drivers.</summary>
    public static bool SameDevices(Plan a, Plan b)
        => a.ThemSource == b.ThemSource && a.ThemCable?.Key == b.ThemCable?.Key && a.MeCable?.Key == b.MeCable?.Key
           && a.Microphone?.Id == b.Microphone?.Id && a.Speakers?.Id == b.Speakers?.Id;

    /// <summary>Whether the app can switch Pelvanex to listening over the cable, on its own.</summary>
    public static bool CanSwitchToVoice(Plan plan) => plan.ThemSource == Them.Cable;
}
