using System.Globalization;
using static System.IO.Path;

namespace Pelvanex;

/// <summary>The recorded sessions, each a JSON file under Paths.Sessions. The store fires events; the UI listens.</summary>
public sealed class SessionStore
{
	/// <summary>
	/// Fired after any change to a session, including deletion and a finished or failed recording
	/// rewrap; it is raised outside the lock.
	/// </summary>
	public event Action<string>? Changed;
	public event Action<string>? Words;             // new words arrived for a session
	public event Action<string>? Saved;             // a session file has landed on disk
	public IAudioFiles? Audio { get; set; }         // for writing an aligned recording once its meeting ends

	private readonly object gate = new();
	private readonly Dictionary<string, Session> sessions = [];
	private readonly HashSet<string> dirty = [];
	private Timer? saveTimer;

	public SessionStore() => Load();

	private static string Folder(string id) => Path.Combine(Paths.Sessions, id);
	private static string FileOf(string id) => Path.Combine(Folder(id), "session.json");

	private void Load()
	{
		if (!Directory.Exists(Paths.Sessions)) return;
		foreach (var dir in Directory.GetDirectories(Paths.Sessions))
		{
			var file = Path.Combine(dir, "session.json");
			if (!File.Exists(file)) continue;
			try
			{
				var s = Json.Read<Session>(File.ReadAllText(file));
				if (s is null) continue;
				// Example: a session started at 10:00:00 whose last line is at T = 120 seconds
				// gets an end of 10:02:05.
				s.EndedAt ??= s.Lines.Count > 0
					? s.StartedAt.AddSeconds(s.Lines[^1].T + 5)
					: s.StartedAt;                 // a crash leaves no end; approximate one
				sessions[s.Id] = s;
			}
			catch (Exception ex) { Log.Debug($"store: skipped {Path.GetFileName(dir)}: {ex.GetType().Name}"); }
		}
	}

	public List<Session> All()
	{
		lock (gate) return [.. sessions.Values.OrderByDescending(s => s.StartedAt)];
	}

	public Session? Get(string id) { lock (gate) return sessions.GetValueOrDefault(id); }

	public Session Begin(DateTimeOffset? at = null)
	{
		var now = at ?? DateTimeOffset.Now;
		// The id is when the meeting happened, to the second, in local time.
		var id = now.ToLocalTime().ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
		var s = new Session { Id = id, Title = DefaultTitle(now), StartedAt = now };
		lock (gate) sessions[id] = s;
		return s;
	}

	public static string DefaultTitle(DateTimeOffset at) =>
		"会议 " + at.ToLocalTime().ToString("M月d日 HH:mm", CultureInfo.InvariantCulture);

	/// <summary>What a meeting is called when nothing has been typed: the meeting's own date, and the summary once it has one.</summary>
	public static string DisplayTitle(Session s)
	{
		// An explicit Renamed flag wins; when it is missing, any title not starting with the
		// default prefix counts as chosen by hand.
		if (s.Renamed ?? !s.Title.StartsWith("会议 ")) return s.Title;    // one named by hand, or kept from before summaries
		var t = s.StartedAt.ToLocalTime();
		var c = Strings.Culture;
		return string.IsNullOrEmpty(s.Notes?.Title)
			? Strings.L("会议") + " " + t.ToString(Strings.L("M月d日 HH:mm"), c)
			: (t.Year == DateTimeOffset.Now.Year ? t.ToString(Strings.L("M月d日"), c) : t.ToString(Strings.L("yyyy年M月d日"), c)) + " " + s.Notes!.Title;
	}

	public void Append(string id, TranscriptLine line)
	{
		Mutate(id, s => s.Lines.Add(line));
		Words?.Invoke(id);
	}

	/// <summary>Put a newer version of a line in its place. New words are announced only when the line grew.</summary>
	public void Replace(string id, TranscriptLine line)
	{
		var grew = false;
		Mutate(id, s =>
		{
			var i = s.Lines.FindIndex(l => l.Id == line.Id);
			if (i < 0) return;
			// Grew compares source lengths only, so a same-length correction is saved but not
			// announced as new words.
			grew = line.Src.Length > s.Lines[i].Src.Length;
			s.Lines[i] = line;
		});
		if (grew) Words?.Invoke(id);
	}

	public void SetNotes(string id, MeetingNotes notes) => Mutate(id, s => s.Notes = notes);

	/// <summary>Mark a meeting as one heard in the room.</summary>
	public void MarkRoom(string id)
	{
		var s = Get(id);
		if (s is not null && s.Room != true)
			Mutate(id, x => x.Room = true);
	}

	/// <summary>Name a meeting in your own words; an empty name goes back to the meeting's date and summary.</summary>
	public void Rename(string id, string title)
	{
		var clean = title.Trim();
		var s = Get(id);
		// Typing back exactly what is shown changes nothing, which keeps a default title from
		// being marked as renamed.
		if (s is null || clean == DisplayTitle(s)) return;
		if (clean.Length == 0) { ResetTitle(id); return; }
		Mutate(id, x => { x.Title = clean; x.Renamed = true; });
	}

	/// <summary>Put back the meeting's date and summary as its name. Works even when the title still reads as chosen.</summary>
	public void ResetTitle(string id) =>
		Mutate(id, s => { s.Title = DefaultTitle(s.StartedAt); s.Renamed = false; });

	public void End(string id, DateTimeOffset? endedAt = null)
	{
		double? until = null;
		bool empty;
		lock (gate)
		{
			if (!sessions.TryGetValue(id, out var s)) return;
			// An explicit end earlier than the start is clamped to the start, so Duration is never
			// negative.
			s.EndedAt = endedAt is { } e ? (e > s.StartedAt ? e : s.StartedAt) : DateTimeOffset.Now;
			empty = s.Lines.Count == 0;
			var recording = Recording.SystemAudio(id);
			s.HasAudio = File.Exists(recording) || File.Exists(Recording.Partial(recording));
			// Only an explicit end limits the rewrapped audio; without one the whole partial
			// recording is kept.
			if (endedAt is not null) until = s.Duration.TotalSeconds;
		}
		// A meeting with no lines is removed with its folder rather than saved.
		if (empty) { Delete(id); return; }
		MarkDirty(id);
		Flush();
		_ = Task.Run(() => FinishAudio(id, until));
	}

	/// <summary>Recordings whose meeting ended without a rewrap: the app quit before one could run. Write the aligned file now.</summary>
	public void FinishLeftovers(string? live = null)
	{
		List<string> ids;
		// The live meeting is excluded because its partial recording is still being written.
		lock (gate) ids = [.. sessions.Keys.Where(id => id != live && File.Exists(Recording.Partial(Recording.SystemAudio(id))))];
		foreach (var id in ids)
		{
			Mutate(id, s => s.HasAudio = true);
			_ = Task.Run(() => FinishAudio(id, null));
		}
	}

	private void FinishAudio(string id, double? until)
	{
		var target = Recording.SystemAudio(id);
		var raw = Recording.Partial(target);
		var audio = Audio;
		// With nothing to rewrap, the end itself is the change listeners are told of.
		if (audio is null || File.Exists(raw) is false) { Changed?.Invoke(id); return; }
		try
		{
			// The old target is removed first so a failed rewrap cannot leave a stale file looking
			// finished.
			if (File.Exists(target)) File.Delete(target);
			var t0 = DateTime.UtcNow;
			if (audio.Rewrap(raw, target, until))
			{
				File.Delete(raw);
				Log.Debug($"store: recording {id} finished in {(DateTime.UtcNow - t0).TotalMilliseconds:F0} ms");
			}
			else
			{
				try { File.Delete(target); } catch { }
				Log.Debug($"store: recording {id} rewrap failed");
			}
		}
		catch (Exception ex) { Log.Debug($"store: recording {id} rewrap failed {ex.GetType().Name}"); }
		Changed?.Invoke(id);
	}

	/// <summary>Remove a session and its folder. Used when a meeting turns out to have nothing to keep.</summary>
	public void Delete(string id)
	{
		// Removing from dirty too stops a pending timer flush from recreating the deleted folder.
		lock (gate)
		{
			sessions.Remove(id);
			dirty.Remove(id);
		}
		try { if (Directory.Exists(Folder(id))) Directory.Delete(Folder(id), recursive: true); }
		catch (Exception ex) { Log.Debug($"store: delete failed {ex.GetType().Name}"); }
		Changed?.Invoke(id);
	}

	private void Mutate(string id, Action<Session> change)
	{
		lock (gate)
		{
			if (!sessions.TryGetValue(id, out var s)) return;
			change(s);
		}
		MarkDirty(id);
		Changed?.Invoke(id);
	}

	private void MarkDirty(string id)
	{
		lock (gate)
		{
			dirty.Add(id);
			// One timer is shared by all sessions; each change pushes the save back to 1.5 seconds
			// after the latest change, so a burst of words becomes one write.
			saveTimer ??= new Timer(_ => Flush(), null, Timeout.Infinite, Timeout.Infinite);
			saveTimer.Change(1500, Timeout.Infinite);
		}
	}

	public void Flush()
	{
		List<(string Id, string Json)> toWrite;
		lock (gate)
		{
			// Json is produced under the lock so the file matches one consistent state; the disk
			// writes happen after the lock is released so slow IO never blocks callers.
			toWrite = [.. dirty.Where(sessions.ContainsKey).Select(id => (id, Json.Write(sessions[id])))];
			// Clearing here means a failed write is not retried until the session changes again.
			dirty.Clear();
		}
		foreach (var (id, json) in toWrite)
			try
			{
				Directory.CreateDirectory(Folder(id));
				var tmp = FileOf(id) + ".tmp";
				File.WriteAllText(tmp, json, new System.Text.UTF8Encoding(false));
				File.Move(tmp, FileOf(id), overwrite: true);   // one rename; the meeting is never half-written
				Saved?.Invoke(id);
			}
			catch (Exception ex) { Log.Debug($"store: save failed {ex.GetType().Name}"); }
	}

	// --- exports ---

	/// <summary>The meeting as something to keep or share: title, date, notes, then the transcript.</summary>
	public static string Markdown(Session s)
	{
		var sb = new System.Text.StringBuilder();
		sb.AppendLine($"# {DisplayTitle(s)}").AppendLine();
		sb.AppendLine(s.StartedAt.ToLocalTime().ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture)).AppendLine();
		if (s.Notes is { IsEmpty: false })
			sb.AppendLine($"## {Strings.L("纪要")}").AppendLine().Append(NotesBody(s.Notes));
		sb.AppendLine($"## {Strings.L("文字记录")}").AppendLine();
		// Speaker numbers are computed only when voices are told apart; otherwise lines from
		// others carry no speaker label.
		var numbers = SpeakerLabels.Voices ? SpeakerLabels.Numbers(s.Lines) : new();
		var names = SpeakerLabels.Names(s);
		foreach (var l in s.Lines.OrderBy(x => x.T))
		{
			var who = l.Speaker == "me" ? Strings.L("你")
				: numbers.TryGetValue(l.Id, out var n) ? (names.GetValueOrDefault(n) ?? Strings.LF("说话人 %lld", n))
				: null;
			sb.AppendLine($"**{Languages.Clock(l.T)}**{(who is null ? "" : " " + who + "：")} {l.Src}  ");
			// The translation is written only when it differs from the source, so a line already
			// in the target language appears once.
			if (!string.IsNullOrEmpty(l.Dst) && l.Dst != l.Src) sb.AppendLine($"{l.Dst}");
			sb.AppendLine();
		}
		return sb.ToString();
	}

	public static string NotesMarkdown(Session s) =>
		s.Notes is not { IsEmpty: false } n ? "" : "# " + DisplayTitle(s) + "\n\n" + NotesBody(n);

	private static string NotesBody(MeetingNotes n)
	{
		var sb = new System.Text.StringBuilder();
		sb.AppendLine(n.Summary).AppendLine();
		foreach (var t in n.Topics)
		{
			sb.AppendLine($"### {Languages.Clock(t.Start)} {t.Title}").AppendLine();
			if (t.Summary.Length > 0) sb.AppendLine(t.Summary).AppendLine();
			foreach (var p in t.Points) sb.AppendLine($"- {p}");
			sb.AppendLine();
		}
		if (n.Conclusions.Count > 0)
		{
			sb.AppendLine($"### {Strings.L("结论")}").AppendLine();
			foreach (var c in n.Conclusions) sb.AppendLine($"- {c.Text}");
			sb.AppendLine();
		}
		if (n.Todos.Count > 0)
		{
			sb.AppendLine($"### {Strings.L("待办")}").AppendLine();
			foreach (var t in n.Todos) sb.AppendLine($"- [ ] {t.Text}{(t.Owner is null ? "" : "（" + t.Owner + "）")}");
			sb.AppendLine();
		}
		return sb.ToString();
	}
}
