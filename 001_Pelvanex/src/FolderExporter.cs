using System.IO;
using System.Text;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

namespace Pelvanex;

/// <summary>Keeps one transcript text file per session, in one folder of the user's choosing.</summary>
public sealed class FolderExporter {
	private readonly SessionStore store;
	private readonly AppSettings settings;
	private readonly string indexPath;
	private readonly Timer timer;
	private bool scheduledFromMeeting;
	private bool writing;
	private bool again;
	private bool againFromMeeting;
	private bool notified;

	/// <summary>Whether the chosen folder can take files right now. Null when it can.</summary>
	public Problem? Trouble { get; private set; }

	/// <summary>True while reaching the folder is being checked, so a refusal is not shown as final too early.</summary>
	public bool Checking { get; private set; }


	/// <summary>
	/// Raised at most once per problem, and only when a write that followed a meeting was refused. Not raised for a protected
	/// folder, where Windows says so itself.
	/// </summary>
	public Action? NotifyDenied { get; set; }

	public event Action? Changed;

	private Task worker = Task.CompletedTask;
	private readonly object workerGate = new();

	public FolderExporter(SessionStore store, AppSettings settings, string? indexPath = null) {
		this.store = store;
		this.settings = settings;
		this.indexPath = indexPath ?? Path.Combine(Paths.Root, "FolderExport.json");
		// The timer callback runs on a pool thread, so the flush is handed to Post. The origin is
		// read when the timer fires, so the last Schedule call before then decides it.
		timer = new Timer(_ => { var fromMeeting = scheduledFromMeeting; Post(() => Flush(fromMeeting)); }, null, Timeout.Infinite, Timeout.Infinite);
		// An unreadable index is only logged, and export starts from an empty index; the worst
		// case is a file written again.
		try { if (File.Exists(this.indexPath)) if (Json.Read<Index>(File.ReadAllText(this.indexPath)) is { } i) State = i; }
		catch (Exception e) { Log.Debug("folder export: index unreadable (" + e.GetType().Name + ")"); }
	}

	public Index State { get; private set; } = new();

	/// <summary>Run on the UI thread. Required.</summary>
	public Action<Action> Post { get; set; } = a => a();
	/// <summary>The transcript being recorded right now, if any. Never written out while it is live.</summary>
	public Func<string?> LiveId { get; set; } = () => null;
	/// <summary>True while a session is still settling and must not be written yet.</summary>
	public Func<string, bool> Settling { get; set; } = _ => false;
	public TimeSpan Delay { get; set; } = TimeSpan.FromSeconds(2);

	public bool On => settings.ExportOn && settings.ExportFolder.Length > 0;
	public string? Folder => settings.ExportFolder.Length > 0 ? settings.ExportFolder : null;

	/// <summary>Where a session's file is right now, or null. Only answers for the folder the index was built for.</summary>
	public string? FileFor(string id) {
		if (!On || State.Folder != settings.ExportFolder || !State.Files.TryGetValue(id, out var name)) return null;
		return Path.Combine(settings.ExportFolder, name);
	}

	public bool IsPending(string id) => On && State.Pending.Contains(id);

	/// <summary>
	/// A session is written once it has ended, is not being imported, has lines and is not the one being recorded.
	/// </summary>
	public bool Ready(Session s) =>
		s.EndedAt is not null && s.Importing != true && s.Lines.Count > 0 && s.Id != LiveId();

	/// <summary>
	/// Finished sessions that have neither a file nor a place in the queue, in store order.
	/// </summary>
	public List<Session> Unwritten => store.All().Where(s => Ready(s) && !State.Files.ContainsKey(s.Id) && !State.Pending.Contains(s.Id)).ToList();

	/// <summary>A session was saved: if it already has a file or is waiting for one, it is written again after the delay.</summary>
	public void Saved(string id) {
		// Only sessions already known to the export are rewritten; a session that was never queued
		// waits for Ended or WriteAll.
		if (!On || !State.Files.ContainsKey(id) && !State.Pending.Contains(id)) return;
		if (!State.Pending.Contains(id)) State.Pending.Add(id);
		Schedule(fromMeeting: true);
	}

	/// <summary>A session has ended: it is queued and written after the delay.</summary>
	public void Ended(string id) {
		if (!On) return;
		if (!State.Pending.Contains(id)) State.Pending.Add(id);
		SaveIndex();
		Schedule(null, fromMeeting: true);
	}

	/// <summary>A theme has finished its settle window, so ask again soon, without the wait a fresh edit gets.</summary>
	public void Settled(string id) { if (On && State.Pending.Contains(id)) Schedule(null, fromMeeting: true); }

	/// <summary>Reconciles the folder with the archive from scratch: every session finished but not yet written, in order.</summary>
	public void WriteAll() {
		if (!On) return;
		// Unwritten leaves out queued ids, so this adds no duplicates.
		State.Pending.AddRange(Unwritten.Select(s => s.Id));
		SaveIndex();
		// Flushes at once rather than after the delay, and as not from a meeting, so a refusal
		// here raises no notice.
		Flush(false);
	}

	/// <summary>Tries the waiting sessions again shortly.</summary>
	public void Retry() {
		// Counts as not from a meeting, so a refusal on retry does not raise the notice again.
		if (On && State.Pending.Count != 0) Schedule(after: TimeSpan.FromMilliseconds(500), fromMeeting: false);
	}

	/// <summary>The session is gone from the store: its index entry goes with it.</summary>
	public void Deleted(string id) {
		State.Files.Remove(id);
		State.Pending.Remove(id);
		SaveIndex();
		Changed?.Invoke();
	}

	/// <summary>
	/// Points the export at a folder and checks, off this thread, whether it can take files.
	/// </summary>
	public void Choose(string folder) {
		settings.ExportFolder = folder;
		settings.ExportOn = true;
		settings.Save();
		// Different folder, different names, and the index pointed at the old one.
		if (State.Folder != folder) State = new Index { Folder = folder };
		SaveIndex();
		Checking = true; Trouble = null; Changed?.Invoke();
		Enqueue(() => {
			var result = Probe(folder);
			// A reachable folder clears the notice and retries the queue straight away. The result
			// is applied on the UI thread like every other change to State.
			Post(() => { Checking = false; Trouble = result; if (result is null) { notified = false; Retry(); } Log.Debug("folder export: chosen → " + (result?.Kind.ToString() ?? "ok")); Changed?.Invoke(); });
		});
	}

	/// <summary>Turns it off but leaves the folder's files alone.</summary>
	public void TurnOff() {
		settings.ExportOn = false;
		settings.Save();
		Trouble = null;
		Changed?.Invoke();
	}

	private void Schedule(TimeSpan? after = null, bool fromMeeting = true) {
		scheduledFromMeeting = fromMeeting;
		// Each call restarts the single timer, so a burst of saves becomes one flush the delay
		// after the last one.
		timer.Change(after ?? Delay, Timeout.InfiniteTimeSpan);
	}

	private void Enqueue(Action work) {
		// Work runs one item at a time, each after the one before; the result of the previous task
		// is ignored, so one failure does not stop the chain.
		lock (workerGate) worker = worker.ContinueWith(_ => work(), TaskScheduler.Default);
	}

	/// <summary>Completes once no work is queued and no write is in progress.</summary>
	public async Task Idle() {
		while (true) {
			Task w;
			lock (workerGate) w = worker;
			await w;
			// The chain may have grown, or a write may have started, while awaiting; only a
			// settled tail with no write in flight counts as idle.
			lock (workerGate) if (w == worker && !writing) break;
		}
	}

	private void Flush(bool fromMeeting) {
		if (!On || Folder is not { } folder) return;
		// A Flush that arrives while a batch is out is folded into one follow-up run, and a
		// meeting origin from any of the folded calls is kept, so the notice can still follow.
		if (writing) { again = true; againFromMeeting |= fromMeeting; return; }

		// A different place starts over with its own names.
		if (State.Folder != folder) State = new Index { Folder = folder, Pending = State.Pending };

		var jobs = new List<Job>();
		foreach (var id in State.Pending.ToList()) {
			// A session missing from the store is dropped from the queue for good.
			if (store.Get(id) is not { } session) { State.Pending.Remove(id); continue; } // deleted while this was waiting
			// Sessions not yet ready or still settling stay queued for a later flush.
			if (!Ready(session) || Settling(id)) continue;
			jobs.Add(new Job(id, FolderExportFormat.Stem(session), State.Files.GetValueOrDefault(id), FolderExportFormat.Document(session)));
		}
		// Saved even with no jobs, so dropped deleted ids are persisted.
		SaveIndex();
		if (jobs.Count == 0) return;

		writing = true;
		// The worker gets its own copy of the name map, so it can record new names as it goes
		// while the UI thread keeps changing State.Files.
		var ours = new Dictionary<string, string>(State.Files);
		Enqueue(() => {
			var outcomes = Write(jobs, folder, ours);
			// Outcomes are applied on the UI thread; State is only changed there, never by the
			// worker.
			Post(() => Apply(outcomes, folder, fromMeeting));
		});
	}

	private void Apply(List<Outcome> outcomes, string folder, bool fromMeeting) {
		writing = false;
		// If the folder changed while this batch was out, its outcomes describe the old folder and
		// are dropped, but a queued follow-up still runs.
		if (State.Folder == folder) {
			Problem? stopped = null;
			foreach (var o in outcomes) switch (o) {
				case Outcome.Wrote w: State.Files[w.Id] = w.Name; State.Pending.Remove(w.Id); State.LastFile = w.Name; State.LastAt = DateTimeOffset.Now; break;
				case Outcome.Unchanged u: State.Pending.Remove(u.Id); break; // The file already holds exactly this text
				case Outcome.Stopped s: stopped = s.Problem; break;
			}
			SaveIndex();
			Trouble = stopped;
			Log.Debug($"folder export: {outcomes.Count(o => o is Outcome.Wrote)} written, {outcomes.Count(o => o is Outcome.Unchanged)} unchanged{(stopped is null ? "" : $", stopped: {stopped.Kind}")}");
			// The notice clears once there is no problem to show.
			if (stopped is null) notified = false;
			// Not shown while a waiting session is still settling.
			if (stopped?.Kind == Kind.Denied && fromMeeting && !notified && !State.Pending.Any(Settling)) {
				notified = true;
				if (FolderExportFormat.Protected(folder)) Log.Debug("folder export: denied in a protected folder, Windows says so itself");
				else NotifyDenied?.Invoke();
			}
			Changed?.Invoke();
		}

		// Something changed while this was away, which would otherwise wait for the next change.
		if (again) { var fm = againFromMeeting; again = againFromMeeting = false; Flush(fm); }
	}

	/// <summary>Names compared the way Windows compares them: case differences do not count.</summary>
	private static bool Same(string? a, string? b) => a != null && b != null && string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

	// The names are worked out here, in order, so two sessions cannot take the same one.
	private static List<Outcome> Write(List<Job> jobs, string folder, Dictionary<string, string> ours) {
		// A missing folder stops the whole batch before any name is worked out, and every job
		// stays pending.
		if (Ensure(folder) is { } missing) return [new Outcome.Stopped(missing)];

		var done = new List<Outcome>();
		foreach (var job in jobs) {
			// Names held by every other session count as taken; this job's own name does not, so a
			// rewrite can keep it.
			var mine = ours.Where(o => o.Key != job.Id).Select(o => o.Value).ToHashSet(StringComparer.OrdinalIgnoreCase);
			var name = FolderExportFormat.FileName(job.Stem, candidate => {
				// Comparisons ignore case, as Windows names do.
				if (Same(candidate, job.Old)) return false; // The session's own previous name is free to reuse
				var path = Path.Combine(folder, candidate);
				// Ours by record, or anyone's on disk: a file or a folder of that name takes it.
				return mine.Contains(candidate) || File.Exists(path) || Directory.Exists(path);
			});
			var path = Path.Combine(folder, name);

			// Only under its own previous name can the file already hold this text.
			if (Same(name, job.Old))
				try { if (File.Exists(path) && File.ReadAllText(path) == job.Text) { done.Add(new Outcome.Unchanged(job.Id)); continue; } }
				catch (Exception) { } // Unreadable: writing the text again is the whole answer

			try { WriteAtomically(path, job.Text); }
			catch (Exception e) { done.Add(new Outcome.Stopped(Classify(e, folder))); return done; }
			// The old name goes only once the new file is in place.
			if (job.Old is { } old && !Same(old, name)) try { File.Delete(Path.Combine(folder, old)); } catch (Exception) { }
			// Recording the name at once means later jobs in this batch see it as taken. For
			// example, two sessions with the same stem get two different names.
			ours[job.Id] = name;
			done.Add(new Outcome.Wrote(job.Id, name));
		}
		return done;
	}

	/// <summary>
	/// Through a temporary file in the same folder, so looking at the folder mid-write never finds a half-written file.
	/// </summary>
	private static void WriteAtomically(string path, string text) {
		// The temporary file sits in the target folder, so the move stays on one volume and
		// replaces the file in one step.
		var temp = Path.Combine(Path.GetDirectoryName(path)!, $".pelvanex-{Guid.NewGuid():N}.tmp");
		try { File.WriteAllText(temp, text, new UTF8Encoding(false)); File.Move(temp, path, overwrite: true); }
		catch { try { File.Delete(temp); } catch (Exception) { } throw; }
	}

	/// <summary>
	/// Creates the folder only if its parent is already there.</summary>
	private static Problem? Ensure(string folder) {
		if (Directory.Exists(folder)) return null;
		// A file where the folder should be counts as missing, as nothing can be written into it.
		if (File.Exists(folder)) return new Problem(Kind.Missing);
		var parent = FolderExportFormat.Parent(folder);
		// Only the last level is created; a missing drive or share is reported rather than
		// rebuilt.
		if (parent is null || !Directory.Exists(parent)) return new Problem(Kind.Missing);
		try { Directory.CreateDirectory(folder); return null; }
		catch (Exception e) { return Classify(e, folder); }
	}

	/// <summary>Whether the folder can take files right now: reachable and writable, by trying it.</summary>
	public static Problem? Probe(string folder) {
		if (Ensure(folder) is { } missing) return missing;
		var probe = Path.Combine(folder, ".pelvanex-check");
		// An empty file is written and removed to see whether writing works; a leftover probe file
		// is harmless.
		try { File.WriteAllBytes(probe, []); try { File.Delete(probe); } catch (Exception) { } return null; }
		catch (Exception e) { return Classify(e, folder); }
	}

	/// <summary>Turns a failure into the problem it means for the folder.</summary>
	private static Problem Classify(Exception e, string folder) => e switch {
		UnauthorizedAccessException => new Problem(Kind.Denied),
		DirectoryNotFoundException or DriveNotFoundException => new Problem(Kind.Missing),
		_ when !Directory.Exists(folder) => new Problem(Kind.Missing),
		_ => new Problem(Kind.Failed, e.Message),
	};

	private void SaveIndex() {
		try {
			Directory.CreateDirectory(Path.GetDirectoryName(indexPath)!);
			var temp = indexPath + ".tmp";
			// Written to a temporary file and moved over, so a crash mid-save leaves the previous
			// index whole.
			File.WriteAllText(temp, Json.Write(State), new UTF8Encoding(false));
			File.Move(temp, indexPath, overwrite: true);
		}
		catch (Exception e) { Log.Debug("folder export: index not saved (" + e.GetType().Name + ")"); }
	}

	public enum Kind { Denied, Missing, Failed }

	/// <summary>
	/// What went wrong with the folder, as one value.
	/// </summary>
	public sealed record Problem(Kind Kind, string? Message = null);

	/// <summary>Every outcome of an attempt to put a session's file somewhere.</summary>

	private abstract record Outcome {
		public sealed record Wrote(string Id, string Name) : Outcome;
		public sealed record Unchanged(string Id) : Outcome;
		public sealed record Stopped(Problem Problem) : Outcome;
	}

	/// <summary>What has been put where, in this folder. Lost without too much harm: the worst case is one file saved again.</summary>
	public sealed class Index {
		[JsonPropertyName("folder")] public string Folder { get; set; } = "";
		[JsonPropertyName("files")] public Dictionary<string, string> Files { get; set; } = new();
		[JsonPropertyName("pending")] public List<string> Pending { get; set; } = new();
		[JsonPropertyName("lastFile")] public string? LastFile { get; set; }
		[JsonPropertyName("lastAt")] public DateTimeOffset? LastAt { get; set; }
	}

	private sealed record Job(string Id, string Stem, string? Old, string Text);
}
