using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PriviRen.RC.Shared;

/// <summary>
/// One line of <c>&lt;install root&gt;\history.jsonl</c>: one event in the life of a build on
/// this machine. <see cref="Ev"/> is one of <see cref="HistoryEv"/>, <see cref="Phase"/> one of
/// <see cref="HistoryPhase"/>. A <c>pruned</c> line is commit-scoped and carries no generation.
/// </summary>
internal sealed class HistoryEntry
{
	/// <summary>What happened (<see cref="HistoryEv"/>).</summary>
	[JsonPropertyName("ev")] public string Ev { get; set; } = "";
	/// <summary>The generation the event belongs to; 0 on commit-scoped lines.</summary>
	[JsonPropertyName("gen")] public int Gen { get; set; }
	/// <summary>The build's commit.</summary>
	[JsonPropertyName("commit")] public string Commit { get; set; } = "";
	/// <summary>The build's version text, when known.</summary>
	[JsonPropertyName("ver")] public string? Ver { get; set; }
	/// <summary>The broker's commit sequence the build was offered under; 0 when none.</summary>
	[JsonPropertyName("cseq")] public long CSeq { get; set; }
	/// <summary>When it happened, UTC. <see cref="InstallHistory.Append"/> stamps it when unset.</summary>
	[JsonPropertyName("utc")] public DateTime Utc { get; set; }
	/// <summary>Where a failure happened (<see cref="HistoryPhase"/>).</summary>
	[JsonPropertyName("phase")] public string? Phase { get; set; }
	/// <summary>Why, in words.</summary>
	[JsonPropertyName("why")] public string? Why { get; set; }
	/// <summary>On a <c>rolled_back</c> line: the commit the rollback restored.</summary>
	[JsonPropertyName("to")] public string? To { get; set; }
	/// <summary>Which program wrote the line.</summary>
	[JsonPropertyName("by")] public string? By { get; set; }
	/// <summary>Bytes moved by the step, when it moved any.</summary>
	[JsonPropertyName("bytes")] public long Bytes { get; set; }
	/// <summary>Files moved by the step, when it moved any.</summary>
	[JsonPropertyName("files")] public int Files { get; set; }
}

/// <summary>What reading the history had to leave out: lines that could not be read, lines
/// written twice, or a file that could not be read at all.</summary>
internal sealed class HistoryReport
{
	/// <summary>Lines that are not a history record and were skipped.</summary>
	public int Unreadable { get; set; }
	/// <summary>Lines identical to an earlier one (an append retried after a crash), skipped.</summary>
	public int Repeated { get; set; }
	/// <summary>Why the file could not be read at all, or null.</summary>
	public string? ReadError { get; set; }

	/// <summary>True when every line was read once and only once.</summary>
	public bool Sound => Unreadable == 0 && Repeated == 0 && ReadError == null;

	public override string ToString()
	{
		if(Sound)
			return "every line read";
		List<string> parts = new List<string>();
		if(ReadError != null) parts.Add("the file could not be read: " + ReadError);
		if(Unreadable > 0) parts.Add($"{Unreadable} unreadable line(s) skipped");
		if(Repeated > 0) parts.Add($"{Repeated} line(s) written twice");
		return string.Join(", ", parts);
	}
}

/// <summary>
/// The install history of this machine: <c>history.jsonl</c> in the install root, one JSON
/// record a line, appended and never rewritten. The updater service and the agent both append
/// to it; a line is written with one append so readers never see half of another writer's line.
/// </summary>
internal sealed class InstallHistory
{
	static readonly JsonSerializerOptions s_json = new JsonSerializerOptions
	{
		DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingDefault,
	};

	readonly string _path;
	readonly Action<string> _log;

	/// <summary>The history at <paramref name="path"/>; its folder is the install root.</summary>
	public InstallHistory(string path, Action<string> log)
	{
		_path = Path.GetFullPath(path);
		_log = log ?? (_ => { });
		Root = Path.GetDirectoryName(_path) ?? "";
	}

	/// <summary>The install root: the folder holding the history, the build folders
	/// (<c>&lt;root&gt;\&lt;commit&gt;</c>) and the apply lock.</summary>
	public string Root { get; }

	/// <summary>
	/// Every readable record, oldest first, in file order. A missing file is an empty history.
	/// Unreadable and repeated lines are skipped and counted in <paramref name="report"/>; a file
	/// that cannot be opened yields what was read and the reason.
	/// </summary>
	public IReadOnlyList<HistoryEntry> Read(out HistoryReport report)
	{
		report = new HistoryReport();
		List<HistoryEntry> entries = new List<HistoryEntry>();
		HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
		try
		{
			if(!File.Exists(_path))
				return entries;
			using FileStream fs = new FileStream(_path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
			using StreamReader sr = new StreamReader(fs, new UTF8Encoding(false));
			string? line;
			while((line = sr.ReadLine()) != null)
			{
				line = line.Trim();
				if(line.Length == 0)
					continue;
				if(!seen.Add(line))
				{
					report.Repeated++;
					continue;
				}
				HistoryEntry? e = null;
				try { e = JsonSerializer.Deserialize<HistoryEntry>(line, s_json); }
				catch(JsonException) { }
				if(e == null || string.IsNullOrWhiteSpace(e.Ev))
				{
					report.Unreadable++;
					continue;
				}
				entries.Add(e);
			}
		}
		catch(Exception ex) when(ex is IOException || ex is UnauthorizedAccessException)
		{
			report.ReadError = ex.Message;
		}
		return entries;
	}

	/// <summary>
	/// Append one record, stamping <see cref="HistoryEntry.Utc"/> with now when it is unset.
	/// Throws when the file cannot be written.
	/// </summary>
	public void Append(HistoryEntry entry)
	{
		if(entry == null)
			throw new ArgumentNullException(nameof(entry));
		if(entry.Utc == default)
			entry.Utc = DateTime.UtcNow;
		else
			entry.Utc = entry.Utc.ToUniversalTime();
		string json = JsonSerializer.Serialize(entry, s_json);
		Directory.CreateDirectory(Root);
		// A line torn by a crash is closed first, so it costs only itself and not this one.
		bool torn = false;
		if(File.Exists(_path))
			using(FileStream rs = new FileStream(_path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
				if(rs.Length > 0)
				{
					rs.Seek(-1, SeekOrigin.End);
					torn = rs.ReadByte() != '\n';
				}
		byte[] bytes = new UTF8Encoding(false).GetBytes((torn ? "\n" : "") + json + "\n");
		// One write in append mode: two writers never interleave inside a line.
		using FileStream fs = new FileStream(_path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
		fs.Write(bytes, 0, bytes.Length);
		fs.Flush(true);
	}

	/// <summary>
	/// Seed a history that names no generation with the build already on this machine, as a
	/// healthy first generation: it is the build this code runs from. True only when it wrote
	/// the seed; a history that already names a generation, or cannot be read, is left alone.
	/// </summary>
	public bool EnsureSeeded(string commit, string? version, string by)
	{
		if(string.IsNullOrWhiteSpace(commit))
			return false;
		try
		{
			HistoryReport report;
			IReadOnlyList<HistoryEntry> entries = Read(out report);
			if(report.ReadError != null)
				return false;
			InstallState state = InstallState.Build(entries, "", report);
			if(!state.IsEmpty)
				return false;
			Append(new HistoryEntry { Ev = HistoryEv.Healthy, Gen = state.NextGen, Commit = commit.Trim(), Ver = version, By = by });
			_log($"[HIST] Seeded the install history with {Generation.Short(commit)} as generation {state.NextGen}.");
			return true;
		}
		catch(Exception ex)
		{
			_log($"[HIST] Could not seed the install history: {ex.Message}");
			return false;
		}
	}

	/// <summary>
	/// Record a build that arrived without an update (an installer run, a copy by hand) as
	/// generation <paramref name="gen"/>, running and settled, so the history names it as the
	/// running build. False when nothing could be written.
	/// </summary>
	public bool RecordExistingInstall(string commit, string? version, string by, int gen)
	{
		if(string.IsNullOrWhiteSpace(commit) || gen <= 0)
			return false;
		try
		{
			Append(new HistoryEntry { Ev = HistoryEv.Healthy, Gen = gen, Commit = commit.Trim(), Ver = version, By = by,
			                          Why = "found running; it arrived without an update" });
			return true;
		}
		catch(Exception ex)
		{
			_log($"[HIST] Could not record the running build {Generation.Short(commit)}: {ex.Message}");
			return false;
		}
	}
}
