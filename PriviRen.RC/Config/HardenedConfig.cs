using System.Text;
using System.Text.Json;

namespace PriviRen.RC.Config;

/// <summary>
/// Settings and state files that survive a crash mid-write and a damaged disk. A file is JSON.
/// <see cref="Save"/> writes a temporary copy beside it and swaps it in, after keeping the last
/// good version as <c>&lt;file&gt;.bak</c>; <see cref="TryLoad"/> refuses a file that does not
/// parse or does not have the expected shape and, when asked, restores the last good copy.
/// </summary>
internal static class HardenedConfig
{
    private const string BackupSuffix = ".bak";
    private const string TempSuffix = ".tmp";

    private static readonly JsonSerializerOptions s_json = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
    };

    /// <summary>
    /// Load <paramref name="path"/>. Null when it is missing, does not parse, or fails
    /// <paramref name="shape"/>. With <paramref name="restoreIfBroken"/>, a missing or refused
    /// file is replaced by its last good copy, which is then returned.
    /// </summary>
    public static T? TryLoad<T>(string path, Action<string> log, Func<T, bool>? shape = null,
                                bool restoreIfBroken = false) where T : class
    {
        string name = Path.GetFileName(path);
        string? why = null;
        if (File.Exists(path))
        {
            T? value = Parse(path, shape, out why);
            if (value != null) return value;
            log($"[CFG] '{name}' was refused: {why}.");
        }
        if (!restoreIfBroken) return null;

        string bak = path + BackupSuffix;
        if (!File.Exists(bak))
        {
            if (why != null) log($"[CFG] '{name}' has no good copy to restore — starting from defaults.");
            return null;
        }
        T? good = Parse(bak, shape, out string bakWhy);
        if (good == null)
        {
            log($"[CFG] The last good copy of '{name}' was refused too: {bakWhy}.");
            return null;
        }
        try
        {
            File.Copy(bak, path, overwrite: true);
            log($"[CFG] '{name}' restored from its last good copy.");
        }
        catch (Exception ex) { log($"[CFG] '{name}' read from its last good copy, but could not be restored: {ex.Message}"); }
        return good;
    }

    /// <summary>Write <paramref name="value"/> to <paramref name="path"/>, creating its folder.
    /// The file in place is kept as the last good copy first when it is sound. False (and
    /// logged) when the write failed; the previous file is then untouched.</summary>
    public static bool Save<T>(string path, T value, Action<string> log)
    {
        string name = Path.GetFileName(path);
        string tmp = path + TempSuffix;
        try
        {
            string? dir = Path.GetDirectoryName(Path.GetFullPath(path));
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            byte[] bytes = new UTF8Encoding(false).GetBytes(JsonSerializer.Serialize(value, s_json));
            using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                fs.Write(bytes, 0, bytes.Length);
                fs.Flush(true);
            }
            if (File.Exists(path))
            {
                if (IsSoundJson(path)) File.Copy(path, path + BackupSuffix, overwrite: true);
                File.Replace(tmp, path, null);   // one step: if it fails, the file in place stays as it was
            }
            else
                File.Move(tmp, path);
            return true;
        }
        catch (Exception ex)
        {
            log($"[CFG] Could not save '{name}': {ex.Message}");
            try { File.Delete(tmp); } catch { }
            return false;
        }
    }

    /// <summary>Remove the file with its last good copy.</summary>
    public static void Delete(string path)
    {
        foreach (string p in new[] { path, path + BackupSuffix, path + TempSuffix })
            try { if (File.Exists(p)) File.Delete(p); } catch { }
    }

    /// <summary>Exercise save, load, shape refusal and restore in a scratch folder. The text
    /// lists each check and ends with "&lt;n&gt; passed, &lt;m&gt; failed".</summary>
    public static string SelfTest()
    {
        var sb = new StringBuilder();
        int passed = 0, failed = 0;
        string dir = Path.Combine(Path.GetTempPath(), "HardenedConfigSelfTest-" + Guid.NewGuid().ToString("N"));
        string file = Path.Combine(dir, "sub", "probe.json");
        var quiet = new List<string>();
        void Check(string what, bool ok)
        {
            sb.Append(ok ? "PASS  " : "FAIL  ").AppendLine(what);
            if (ok) passed++; else failed++;
        }
        try
        {
            Check("a missing file loads as null", TryLoad<Probe>(file, quiet.Add) == null);
            Check("save creates the folder", Save(file, new Probe { Name = "one", Count = 1 }, quiet.Add) && File.Exists(file));
            Check("a saved value loads back", TryLoad<Probe>(file, quiet.Add) is { Name: "one", Count: 1 });
            Check("a second save keeps the first as the good copy",
                  Save(file, new Probe { Name = "two", Count = 2 }, quiet.Add) && File.Exists(file + BackupSuffix));
            Check("a shape check refuses a value", TryLoad<Probe>(file, quiet.Add, p => p.Count > 5) == null);
            File.WriteAllText(file, "{ \"Name\": \"tw");
            Check("a broken file is refused", TryLoad<Probe>(file, quiet.Add) == null);
            Check("a broken file is restored from the good copy",
                  TryLoad<Probe>(file, quiet.Add, restoreIfBroken: true) is { Name: "one" } &&
                  TryLoad<Probe>(file, quiet.Add) is { Name: "one" });
            File.WriteAllText(file, "{ \"Name\": \"tw");
            Check("saving over a broken file keeps the good copy",
                  Save(file, new Probe { Name = "three", Count = 3 }, quiet.Add) &&
                  TryLoad<Probe>(file + BackupSuffix, quiet.Add) is { Name: "one" });
            Delete(file);
            Check("delete removes the file and its copy", !File.Exists(file) && !File.Exists(file + BackupSuffix));
        }
        catch (Exception ex)
        {
            Check("self-test ran to the end (" + ex.GetType().Name + ": " + ex.Message + ")", false);
        }
        finally
        {
            try { Directory.Delete(dir, true); } catch { }
        }
        sb.Append("HardenedConfig self-test: ").Append(passed).Append(" passed, ").Append(failed).Append(" failed");
        return sb.ToString();
    }

    private static T? Parse<T>(string path, Func<T, bool>? shape, out string why) where T : class
    {
        why = "";
        T? value;
        try { value = JsonSerializer.Deserialize<T>(File.ReadAllText(path), s_json); }
        catch (Exception ex) { why = "it does not parse (" + ex.Message + ")"; return null; }
        if (value == null) { why = "it is empty"; return null; }
        bool ok;
        try { ok = shape == null || shape(value); }
        catch (Exception ex) { why = "its shape check failed (" + ex.Message + ")"; return null; }
        if (!ok) { why = "it does not have the expected shape"; return null; }
        return value;
    }

    private static bool IsSoundJson(string path)
    {
        try { using var _ = JsonDocument.Parse(File.ReadAllText(path)); return true; }
        catch (Exception) { return false; }
    }

    private sealed class Probe
    {
        public string Name { get; set; } = "";
        public int Count { get; set; }
    }
}
