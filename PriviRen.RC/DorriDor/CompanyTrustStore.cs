using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using PriviRen.RC.Config;

namespace DorriDor;

/// <summary>
/// The persisted company-trust records: one CURRENT-shape object per entry, carrying the company id.
/// See the file-shape note above <see cref="CompanyRecord"/>.
/// </summary>
internal sealed class CompanyTrustStore
{
    /// <summary>Companies the local user trusts → staff from those companies are auto-allowed.</summary>
    public const string TrustedFileName = "TrustedCompanies.json";

    /// <summary>Companies the local user blocks → the connection is refused outright.</summary>
    public const string BlockedFileName = "BlockedCompanies.json";

    private readonly string _trustedFile;
    private readonly string _blockedFile;
    private readonly Action<string> _log;
    private readonly object _lock = new();

    // Both maps are keyed by the company id, never by display name.
    private readonly Dictionary<string, CompanyRecord> _trusted = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, CompanyRecord> _blocked = new(StringComparer.OrdinalIgnoreCase);
    private bool _loaded;

    /// <summary>
    /// Raised once per change that actually altered the list (add / remove / rename), after the file save,
    /// from whichever thread made the change. Lets the operator-facing views — tray menu, settings UI — refresh
    /// without polling a store that is only ever written in response to a user action.
    /// </summary>
    public event Action? Changed;

    /// <param name="folder">The per-user RemopcAgent data folder.</param>
    /// <param name="log">Operator log (already routed to log file + in-app log).</param>
    public CompanyTrustStore(string folder, Action<string> log)
    {
        _trustedFile = Path.Combine(folder, TrustedFileName);
        _blockedFile = Path.Combine(folder, BlockedFileName);
        _log = log;
    }

    /// <summary>Load both files once, off the critical path the first time the trust state is asked about.</summary>
    private void EnsureLoaded()
    {
        // Unlocked fast path once loaded. The second check under the lock stops two first callers
        // from both loading and filling the maps twice.
        if (_loaded) return;
        lock (_lock)
        {
            if (_loaded) return;
            // The folder is created here so the saves that follow always have a directory to write
            // into.
            Directory.CreateDirectory(Path.GetDirectoryName(_trustedFile)!);
            // Loading fills the dictionaries in place, so they keep their case-insensitive
            // comparer.
            CompanyList.LoadInto(_trustedFile, _trusted, _log);
            CompanyList.LoadInto(_blockedFile, _blocked, _log);
            _loaded = true;
        }
    }

    /// <summary>True when the local user has this company on their trusted list → auto-allow without prompting.</summary>
    /// <param name="companyId">The company to test.</param>
    public bool IsTrusted(string companyId)
    {
        // A null or empty id is never trusted or blocked, and it returns without triggering the
        // file load.
        if (string.IsNullOrEmpty(companyId)) return false;
        EnsureLoaded();
        lock (_lock) return _trusted.ContainsKey(companyId);
    }

    /// <summary>True when the local user has explicitly blocked this company → refuse outright, even if staff otherwise allow.</summary>
    /// <param name="companyId">The company to test.</param>
    public bool IsBlocked(string companyId)
    {
        if (string.IsNullOrEmpty(companyId)) return false;
        EnsureLoaded();
        lock (_lock) return _blocked.ContainsKey(companyId);
    }

    /// <summary>Snapshot for the operator UIs — the full rows, so a view can show the company NAME without a second lookup. Name-ordered.</summary>
    public List<CompanyRecord> Trusted()
    {
        EnsureLoaded();
        // A new list is returned, so callers can keep it or change it without holding the lock or
        // touching the map.
        lock (_lock) return _trusted.Values.OrderBy(r => r.Name, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>Snapshot for the operator UIs — the full rows, so a view can show the company NAME without a second lookup. Name-ordered.</summary>
    public List<CompanyRecord> Blocked()
    {
        EnsureLoaded();
        lock (_lock) return _blocked.Values.OrderBy(r => r.Name, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// Add a company to the trusted list (no-op if already trusted) and persist it. Display name kept alongside the id for readability.
    /// <para>This NEVER removes the id from <c>BlockedCompanies.json</c>: the two lists are deliberately independent.</para>
    /// </summary>
    /// <param name="companyId">Stable id (or legacy display name — see file notes).</param>
    /// <param name="name">Display label.</param>
    public void AddTrusted(string companyId, string name)
    {
        if (string.IsNullOrEmpty(companyId)) return;
        EnsureLoaded();
        List<CompanyRecord> snapshot;
        lock (_lock)
        {
            // Returning here also skips the save and Changed, so Changed fires only on a real
            // change.
            if (_trusted.ContainsKey(companyId)) return;
            // The "o" format gives a round-trip ISO 8601 UTC stamp. A null name is stored as "".
            _trusted[companyId] = new CompanyRecord { Id = companyId, Name = name ?? "", AddedUtc = DateTime.UtcNow.ToString("o") };
            // The copy is taken under the lock and written after it, so slow file I/O never blocks
            // IsTrusted or IsBlocked.
            snapshot = _trusted.Values.ToList();
        }
        // The log line needs a successful save, but Changed below fires either way because memory
        // has already changed.
        if (HardenedConfig.Save(_trustedFile, snapshot, _log))
            _log("[CONSENT] '" + name + "' added to the trusted list (auto-allow, no Accept needed next time).");
        Changed?.Invoke();
    }

    /// <summary>Remove a company from the TRUSTED list (no-op if absent) and persist the change. The block list is untouched.</summary>
    /// <param name="companyId">The company to remove.</param>
    public void RemoveTrusted(string companyId)
    {
        if (string.IsNullOrEmpty(companyId)) return;
        EnsureLoaded();
        List<CompanyRecord> snapshot;
        string name;
        lock (_lock)
        {
            // The removed record is taken here because the log needs its name.
            if (!_trusted.Remove(companyId, out var removed)) return;
            name = removed.Name; snapshot = _trusted.Values.ToList();
        }
        HardenedConfig.Save(_trustedFile, snapshot, _log);
        _log("[CONSENT] '" + name + "' removed from the trusted list (revoked).");
        Changed?.Invoke();
    }

    /// <summary>
    /// Add a company to the BLOCK list (no-op if already blocked) and persist the change.
    /// <para>If the company was also on the TRUSTED list it is removed from there: a company that is BOTH trusted and
    /// blocked is a contradiction the operator no longer has to resolve.</para>
    /// </summary>
    /// <param name="companyId">The company to block.</param>
    /// <param name="name">Display label of the company to block.</param>
    public void AddBlocked(string companyId, string name)
    {
        if (string.IsNullOrEmpty(companyId)) return;
        EnsureLoaded();
        List<CompanyRecord>? trustedSnap = null, blockedSnap = null;
        lock (_lock)
        {
            // The trust removal and the block add happen under one lock, so no reader sees the id
            // on both lists at once.
            if (_trusted.Remove(companyId)) trustedSnap = _trusted.Values.ToList();
            if (!_blocked.ContainsKey(companyId))
            {
                _blocked[companyId] = new CompanyRecord { Id = companyId, Name = name ?? "", AddedUtc = DateTime.UtcNow.ToString("o") };
                blockedSnap = _blocked.Values.ToList();
            }
        }
        // The trusted file is written before the blocked file. Each is written only if its list
        // actually changed.
        if (trustedSnap is not null) HardenedConfig.Save(_trustedFile, trustedSnap, _log);
        if (blockedSnap is not null)
        {
            HardenedConfig.Save(_blockedFile, blockedSnap, _log);
            _log("[CONSENT] '" + name + "' added to the BLOCK list.");
        }
        // Changed fires once even when both lists changed, and not at all when the id was already
        // blocked and not trusted.
        if (trustedSnap is not null || blockedSnap is not null) Changed?.Invoke();
    }

    /// <summary>Remove a company from the BLOCK list (no-op if absent) and persist the change. Trust is NOT restored — blocking had removed it.</summary>
    /// <param name="companyId">The company to unblock.</param>
    public void RemoveBlocked(string companyId)
    {
        if (string.IsNullOrEmpty(companyId)) return;
        EnsureLoaded();
        List<CompanyRecord> snapshot;
        lock (_lock)
        {
            if (!_blocked.Remove(companyId)) return;
            snapshot = _blocked.Values.ToList();
        }
        HardenedConfig.Save(_blockedFile, snapshot, _log);
        // The id is logged because the removed record's name is not kept.
        _log("[CONSENT] '" + companyId + "' removed from the BLOCK list (unblocked).");
        Changed?.Invoke();
    }

    /// <summary>
    /// Re-key the trust of a company whose public ID has moved (<see cref="TrustRename.Apply"/>). Moving the key rather
    /// than leaving it is what keeps a remove / allow / block aimed at the CURRENT id reaching the list it was trusted
    /// in; and because it runs under the same lock as <see cref="AddTrusted"/>, no add can slip into the gap between
    /// reading the old id and reading the new one.
    /// </summary>
    /// <param name="from">The old id.</param>
    /// <param name="to">The new id.</param>
    /// <param name="name">Display name to store with the entry.</param>
    /// <returns>Which list held <paramref name="from"/>, or empty when this machine trusted nothing under it.</returns>
    public string Rename(string from, string to, string name)
    {
        if (string.IsNullOrEmpty(from)) return "";
        EnsureLoaded();
        string moved;
        // blockedSnap starts empty so it is assigned on every path. It is only saved when the
        // blocked list moved.
        List<CompanyRecord> trustedSnap, blockedSnap = [];
        lock (_lock)
        {
            moved = TrustRename.Apply(_trusted, _blocked, from, to, name);
            // Returning inside the lock leaves both files alone and raises no Changed.
            if (moved.Length == 0) return "";
            trustedSnap = _trusted.Values.ToList();
            // The blocked list is copied only when the result names it. The trusted list is always
            // copied and saved.
            if (moved.Contains("blocked")) blockedSnap = _blocked.Values.ToList();
        }
        HardenedConfig.Save(_trustedFile, trustedSnap, _log);
        if (moved.Contains("blocked")) HardenedConfig.Save(_blockedFile, blockedSnap, _log);
        _log($"[CONSENT] Trust moved from the old shared id '{from}' to '{to}' (\"{name}\", {moved}) — " +
            "told by the broker on a connect request. Once per machine.");
        Changed?.Invoke();
        return moved;
    }
}
