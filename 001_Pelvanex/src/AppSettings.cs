using System.Text.Json.Serialization;

namespace Pelvanex;

/// <summary>What the user chose. Saved when they change something, read when the app starts.</summary>
public sealed class AppSettings
{
	[JsonPropertyName("target")] public string Target { get; set; } = "system";     // "system" or a language code
	// The language of the notes and the exported file. "system" follows the language the subtitles are translated into (Mine).
	[JsonPropertyName("notesLanguage")] public string NotesLanguage { get; set; } = "system";
	[JsonPropertyName("pelvanex.pushToTalk")] public bool PushToTalk { get; set; }
	[JsonPropertyName("pelvanex.mine")] public string Mine { get; set; } = "system";
	[JsonPropertyName("pelvanex.theirs")] public string Theirs { get; set; } = "en";
	// Languages recently chosen for the other person.
	[JsonPropertyName("pelvanex.recentTheirs")] public List<string> RecentTheirs { get; set; } = [];
	// The key held down to talk.
	[JsonPropertyName("talkKey")] public string TalkKey { get; set; } = "rcontrol";
	// What the app listens to: "system" (the sound from the meeting), "room" (the room with your microphone), or "both".
	[JsonPropertyName("listenSource")] public string ListenSourceValue { get; set; } = "system";
	/// <summary>
	/// The raw value is normalized through ListenSource.Parse, so the checks below compare against
	/// parsed values, not whatever was stored.
	/// </summary>
	[JsonIgnore] public string Listens => ListenSource.Parse(ListenSourceValue);
	[JsonIgnore] public bool ListensToRoom => Listens == "room";
	[JsonIgnore] public bool HearsBoth => Listens == "both";
	[JsonPropertyName("view")] public string View { get; set; } = "notes";          // notes | transcript
	[JsonPropertyName("trayHintShown")] public bool TrayHintShown { get; set; }
	[JsonPropertyName("uiLanguage")] public string UiLanguage { get; set; } = "system";   // "system", or a language code that has a translation
	[JsonPropertyName("subtitleSize")] public int SubtitleSize { get; set; } = 24;
	[JsonPropertyName("recordAudio")] public bool RecordAudio { get; set; } = true;
	[JsonPropertyName("exportFolder")] public string ExportFolder { get; set; } = "";
	[JsonPropertyName("speakerVoices")] public bool SpeakerVoices { get; set; } = true;     // tell apart people on the other side
	[JsonPropertyName("showInCapture")] public bool ShowInCapture { get; set; }             // let the subtitle strip into meetings too
	[JsonPropertyName("onboarded")] public bool Onboarded { get; set; }
	[JsonPropertyName("heardSystemAudio")] public bool HeardSystemAudio { get; set; }
	[JsonPropertyName("sampleSeen")] public bool SampleSeen { get; set; }

	// Speaking a reply out loud to the meeting.
	[JsonPropertyName("pelvanex.remoteVoice")] public bool RemoteVoice { get; set; }
	[JsonPropertyName("exportOn")] public bool ExportOn { get; set; }
	[JsonPropertyName("speak")] public bool Speak { get; set; }        // your own words read aloud in the other language
	[JsonPropertyName("speakFrom")] public string SpeakFrom { get; set; } = "system";      // "system" or a language code; what you type in
	[JsonPropertyName("speakTo")] public string SpeakTo { get; set; } = "room";
	[JsonPropertyName("endWithApp")] public bool EndWithApp { get; set; } = true;  // closing the app ends the meeting
	[JsonPropertyName("silenceEnd")] public string SilenceEnd { get; set; } = "prompt";    // "prompt", "end" or "off": what happens when the room goes quiet
	[JsonPropertyName("silenceMinutes")] public double SilenceMinutes { get; set; } = 10;
	[JsonPropertyName("toldStillListening")] public bool ToldStillListening { get; set; }
	[JsonPropertyName("updateLastChecked")] public DateTimeOffset? UpdateLastChecked { get; set; }
	[JsonPropertyName("updateNotified")] public string? UpdateNotified { get; set; }  // a release not to mention again

	/// <summary>Whether the note about the audio cable's speaker has been shown.</summary>
	[JsonPropertyName("cableSpeakerNotified")] public bool CableSpeakerNotified { get; set; }

	/// <summary>Which language this resolves to. Changes with the user's computer while the app is running.</summary>
	[JsonIgnore] public string TargetCode =>
		Target == "system" ? Languages.FromSystem(System.Globalization.CultureInfo.CurrentUICulture.Name) : Target;

	/// <summary>Which language the notes and the exported file are written in. The subtitles' language unless chosen apart.</summary>
	[JsonIgnore] public string NotesCode =>
		NotesLanguage == "system" ? PelvanexLanguages.Resolve(Mine) : NotesLanguage;

	public static AppSettings Load()
	{
		try
		{
			// A missing file, unreadable JSON or a null result all fall back to defaults; nothing
			// is thrown to the caller.
			if (File.Exists(Paths.Settings))
			{
				var loaded = Json.Read<AppSettings>(File.ReadAllText(Paths.Settings));
				if (loaded is not null) return loaded;
			}
		}
		catch (Exception ex) { Log.Debug($"settings: unreadable, defaults used ({ex.GetType().Name})"); }
		return new();
	}

	public void Save()
	{
		try
		{
			// The root folder may not exist on first run.
			Directory.CreateDirectory(Paths.Root);
			// Written in place, unlike sessions, so an interrupted save can leave an unreadable
			// file that Load then replaces with defaults.
			File.WriteAllText(Paths.Settings, Json.Write(this));
		}
		catch (Exception ex) { Log.Debug($"settings: save failed {ex.GetType().Name}"); }
	}
}
